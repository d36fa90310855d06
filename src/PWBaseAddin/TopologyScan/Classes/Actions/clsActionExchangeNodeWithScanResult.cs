/*
 * Replaces a topology node's project device with one built from a catalogue match and the scanned
 * ids. If the node already has a project device, clsActionRemoveDevices runs first. Then
 * clsActionAddDeviceWithParameter adds the new device under the parent's project node, and the
 * result is linked back to the topology node. Each child action is awaited through its
 * StateChanged event, then unsubscribed and disposed. Any child failure fails this action with the
 * child's exception or a generic error. The scan engine's BlockUpdateOnAddNode stays true from
 * start until a terminal state or disposal.
 */
using System;
using PWID.Exceptions;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.ActionClasses;

namespace PWBaseAddin.TopologyScan.Classes.Actions
{
    public class clsActionExchangeNodeWithScanResult : clsBaseAction
    {
        private enum enumState
        {
            Delete,
            Add,
            Done
        }

        private enumState m_State;

        private clsTopologyNode m_Node;

        /// <summary>
        /// Captured at construction, so the add targets the parent the node had when the action was
        /// built.
        /// </summary>
        private clsTopologyNode m_ParentNode;

        private clsCatalogueMatch m_CatalogueMatch;

        private clsSemanticIdList m_IdList;

        public clsActionExchangeNodeWithScanResult(clsPWBaseAddin addin, clsTopologyNode node, clsCatalogueMatch catmatch, clsSemanticIdList idlist)
            : base(addin)
        {
            m_Node = node;
            // node must not be null, since its Parent is read here.
            m_ParentNode = node.Parent;
            m_CatalogueMatch = catmatch;
            m_IdList = idlist;
        }

        protected override bool Dispose(bool disposing)
        {
            // The block flag is cleared again in case the action is disposed without reaching a
            // terminal state.
            if (disposing && m_Node != null)
            {
                m_Node.ScanEngine.BlockUpdateOnAddNode = false;
            }
            m_Node = null;
            return base.Dispose(disposing);
        }

        protected override void DoStartAction()
        {
            // A node already linked to a project device is first removed; otherwise the add runs
            // straight away.
            if (m_Node.ProjectNode != null)
            {
                m_State = enumState.Delete;
            }
            else
            {
                m_State = enumState.Add;
            }
            // Set before any child action starts, and cleared only on Done, Cancelled, Failed or
            // disposal.
            m_Node.ScanEngine.BlockUpdateOnAddNode = true;
            StateMachine();
        }

        protected override void SetState(enumActionState state)
        {
            switch (state)
            {
                case enumActionState.Done:
                case enumActionState.Cancelled:
                case enumActionState.Failed:
                    if (m_Node != null)
                    {
                        m_Node.ScanEngine.BlockUpdateOnAddNode = false;
                    }
                    break;
            }
            base.SetState(state);
        }

        private void StateMachine()
        {
            switch (m_State)
            {
                case enumState.Delete:
                    StateMachine_Delete();
                    break;
                case enumState.Add:
                    StateMachine_Add();
                    break;
            }
        }

        private void StateMachine_Delete()
        {
            // Removes only the one project device linked to this node, identified by its Id.
            clsBaseAction action = new clsActionRemoveDevices(Addin, new string[1]
            {
                m_Node.ProjectNode.Id
            });
            action.StateChanged += RemoveDevices_StateChanged;
            action.StartAction();
        }

        private void RemoveDevices_StateChanged(object sender, enumActionState newstate)
        {
            clsActionRemoveDevices action = sender as clsActionRemoveDevices;
            switch (newstate)
            {
                case enumActionState.Done:
                    action.StateChanged -= RemoveDevices_StateChanged;
                    action.Dispose();
                    // The add step starts only after the removal has reported Done.
                    m_State = enumState.Add;
                    StateMachine();
                    break;
                case enumActionState.Cancelled:
                case enumActionState.Failed:
                    if (action.Exception == null)
                    {
                        SetException(new QuaneVelExceptionInternalError("Error removing device"));
                    }
                    else
                    {
                        SetException(action.Exception);
                    }
                    action.StateChanged -= RemoveDevices_StateChanged;
                    action.Dispose();
                    SetState(enumActionState.Failed);
                    break;
            }
        }

        private void StateMachine_Add()
        {
            PWID.Interfaces.IQuaneVelProjectNode parentNode = null;
            if (m_ParentNode != null)
            {
                parentNode = m_ParentNode.ProjectNode;
            }
            // parentNode is null when the topology node has no parent or the parent has no project
            // node. hardwareident is passed as false.
            clsActionAddDeviceWithParameter action = new clsActionAddDeviceWithParameter(Addin, m_Node, parentNode, m_CatalogueMatch.CatalogueNode, m_IdList, hardwareident: false);
            action.StateChanged += AddDeviceWithParameter_StateChanged;
            action.StartAction();
        }

        private void AddDeviceWithParameter_StateChanged(object sender, enumActionState newstate)
        {
            clsActionAddDeviceWithParameter action = sender as clsActionAddDeviceWithParameter;
            switch (newstate)
            {
                case enumActionState.Done:
                    // The new device is linked to the topology node before Done is published, so
                    // StateChanged listeners already see the link.
                    m_Node.SetProjectNodeInfo(action.NewDevice, addchannelflag: false);
                    action.StateChanged -= AddDeviceWithParameter_StateChanged;
                    action.Dispose();
                    m_State = enumState.Done;
                    SetState(enumActionState.Done);
                    break;
                case enumActionState.Cancelled:
                case enumActionState.Failed:
                    // The child's exception is kept when present; otherwise a generic add error is
                    // set before failing.
                    if (action.Exception == null)
                    {
                        SetException(new QuaneVelExceptionInternalError("Error add device"));
                    }
                    else
                    {
                        SetException(action.Exception);
                    }
                    action.StateChanged -= AddDeviceWithParameter_StateChanged;
                    action.Dispose();
                    SetState(enumActionState.Failed);
                    break;
            }
        }
    }
}
