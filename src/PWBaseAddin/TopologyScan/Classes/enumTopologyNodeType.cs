/*
 * Node kinds from HostPc at 0 through ScanPlaceholder at 4.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
	public enum enumTopologyNodeType
	{
		HostPc = 0,
		ProjectGateway,
		ProjectDevice,
		ProjectChannel,
		ScanPlaceholder
	}
}
