/*
 * Node scan states; Scanned is explicitly 0, counting up to NotVerified at 6.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
	public enum enumTopologyNodeScanState
	{
		Scanned = 0,
		Issue,
		Changed,
		NotScanned,
		ScanActive,
        Verified,
        NotVerified
	}
}
