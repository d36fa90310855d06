/*
 * Adds a list of device assignments under one topology node, one device at a time. Each step
 * builds a child clsActionAddDeviceWithParameter from the next assignment's catalogue node and
 * scan semantic IDs, starts it, and waits for its state change. When the child ends, the handler
 * raises OnDeviceAdded if a device was created, disposes the child and calls the state machine
 * again. The action sets itself to done once the index passes the end of the list, so an empty
 * list finishes on the first call. m_CurrentDeviceListIndex and m_CurrentDevAssign carry the
 * position from one step to the next.
 */
using System;
using System.Collections.Generic;
using PWID.Interfaces;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Classes;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWBaseAddin.TopologyScan.Interfaces;


namespace PWBaseAddin.TopologyScan.Classes.Actions
{
    /// <summary class="clsActionAddDeviceList">Add device with parameter search to existing FDT Topologynode</summary>
    public class clsActionAddDeviceList : clsBaseAction
    {
        #region Delegates

        /// <summary>Delegate for OnDeviceAdded event</summary>
        public delegate void DelegateOnDeviceAdded(Object source,
                                                   clsDeviceAssignment devassign,
                                                   IQuaneVelProjectNode newnode,
                                                   clsIssueBase newissue);

        #endregion

        #region Events

        /// <summary>Device added to project</summary>
        public event DelegateOnDeviceAdded OnDeviceAdded;

        #endregion

        #region constructor

        /// <summary>constructor</summary>
        public clsActionAddDeviceList(clsPWBaseAddin addin, clsTopologyNode node, List<clsDeviceAssignment> devicelist)
          : base(addin)
        {
            m_Node = node;
            m_DeviceList = devicelist;
        }

        /// <summary>dispose</summary>
        protected override bool Dispose(bool disposing)
        {
            // Releases the node, the list and the current assignment; the list entries themselves
            // are not disposed here.
            m_Node = null;
            m_DeviceList = null;
            m_CurrentDevAssign = null;
            
            return (base.Dispose(disposing));
        }

        #endregion

        #region overrides clsBaseAction

        /// <summary>DoStartAction</summary>
        protected override void DoStartAction()
        {
          StateMachine();
        }

        #endregion

        #region methods

        /// <summary>State Machine</summary>
        private void StateMachine()
        {
            Boolean finished = false;

            // The index is read and then advanced before the child is started, so the next call
            // from AddDevice_StateChanged picks the following entry. With 3 entries the calls see
            // 0, 1 and 2, and the fourth call sees 3 and sets done.
            Int32 listindex = m_CurrentDeviceListIndex;
            m_CurrentDeviceListIndex++;

            if (listindex < m_DeviceList.Count)
            {
                clsDeviceAssignment devassign = m_DeviceList[listindex];
                IQuaneVelCatalogueNode cataloguenode = devassign.CatalogueMatch.CatalogueNode;

                // add device to project (no ident -> no reliable comparison to catalog possible)
                clsActionAddDeviceWithParameter addactiondevice = new clsActionAddDeviceWithParameter(Addin, m_Node, 
                  m_Node.ProjectNode, cataloguenode, devassign.ScanSemanticIdList, false);

                // Stored before the child starts so that AddDevice_StateChanged passes the
                // assignment that belongs to the child that just ended. The handler is subscribed
                // before StartAction so that no state change of the child is missed.
                m_CurrentDevAssign = devassign;
                addactiondevice.StateChanged += AddDevice_StateChanged;
                addactiondevice.StartAction();
            }
            else
            {
                finished = true;
            }

            if (finished == true)
            {
                SetState(enumActionState.done);
            }
        }

    #endregion

    #region event handling

        /// <summary>AddDevice_StateChanged</summary>
        private void AddDevice_StateChanged(object sender, enumActionState newstate)
        {
            // Only clsActionAddDeviceWithParameter instances are subscribed to this handler, so
            // the cast matches the sender.
            clsActionAddDeviceWithParameter action = sender as clsActionAddDeviceWithParameter;

            switch (newstate)
            {
                // Done, error and canceled all move on to the next entry, so one failed or
                // canceled device does not stop the rest of the list; other states are ignored.
                case enumActionState.done:
                case enumActionState.error:
                case enumActionState.canceled:
                    {
                        // Unsubscribed before Dispose so that the disposed child is no longer
                        // wired to this action.
                        action.StateChanged -= AddDevice_StateChanged;

                        // The event fires only when the child produced a new project node; failed
                        // adds are skipped silently.
                        if (OnDeviceAdded != null && action.NewDevice != null)
                            OnDeviceAdded(this, m_CurrentDevAssign, action.NewDevice, action.NewNodeIssue);

                        action.Dispose();

                        // The next device is started from inside this handler, so the list is
                        // processed strictly one device after another.
                        StateMachine();
                        break;
                    }
            }

        }
        #endregion

    #region variables

        /// <summary>Parent Node</summary>
        clsTopologyNode m_Node;

        /// <summary>Devices to add</summary>
        List<clsDeviceAssignment>  m_DeviceList;

        /// <summary>State machine state</summary>
        Int32 m_CurrentDeviceListIndex;

        /// <summary>Actual device assignment workflow is working on</summary>
        clsDeviceAssignment m_CurrentDevAssign;

    #endregion

  }
}
