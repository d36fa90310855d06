/*
 * Match outcomes; Info is 0, so an unset value reads as Info.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
	public enum enumSemanticMatch
	{
		Info,
		NoMatch,
		Match,
		NotApplicable,
		NotAvailable
	}
}
