/*
 * Scan modes, valued 0 to 3: Scan, Verify, Lifelist, New.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
	public enum enumScanMode
	{
		Scan,
		Verify,
		Lifelist,
		New
	}
}
