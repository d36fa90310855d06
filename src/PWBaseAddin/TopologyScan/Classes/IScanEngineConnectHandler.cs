/*
 * Contract consulted with the scan engine and neighbouring nodes. It returns either a node or a
 * bool for disconnect handling.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
	public interface IScanEngineConnectHandler
	{
		clsTopologyNode GetDisconnectNode(clsScanEngine scanengine, clsTopologyNode previousnode, clsTopologyNode nextnode);

		bool ScanFinishAutoDisconnect(clsScanEngine scanengine, clsTopologyNode previousnode);
	}
}
