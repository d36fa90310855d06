/*
 * Event signature whose only argument is the sending object.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
	public delegate void DelegateOnScanStarted(object source);
}
