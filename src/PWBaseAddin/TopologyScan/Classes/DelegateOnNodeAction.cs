/*
 * Event signature giving a sender and the topology node involved.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
    public delegate void DelegateOnNodeAction(object source, clsTopologyNode node);
}
