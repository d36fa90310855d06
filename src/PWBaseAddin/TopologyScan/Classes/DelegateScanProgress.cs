/*
 * Callback signature giving a sender, a node, an integer progress value and a message.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
	public delegate void DelegateScanProgress(object source, clsTopologyNode node, int progress, string msg);
}
