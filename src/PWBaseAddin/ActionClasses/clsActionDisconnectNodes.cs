/*
 * Walks the id list with m_Index and disconnects each online node through its own
 * clsActionDisconnectNode. It starts the next one only when the previous one reports Done. The
 * child actions' StateChanged events drive the loop, so progress continues from their callbacks.
 */
using System.Collections.Generic;

using PWBaseAddin.BaseClasses;
using PWID.Enumerations;
using PWID.Interfaces;

namespace PWBaseAddin.ActionClasses
{
    /// <summary>
    /// Takes the online devices among the given project-node ids offline, one after the other. The
    /// first failure ends the action in Failed with its exception.
    /// </summary>
    public class clsActionDisconnectNodes : clsBaseAction
    {
        private List<string> m_DeviceList;
        private int m_Index;

        public clsActionDisconnectNodes(clsPWBaseAddin addin, string[] devicelist)
            : base(addin)
        {
            m_DeviceList = new List<string>(devicelist);
        }

        /// <summary>The project-node ids given to the constructor.</summary>
        public List<string> DeviceList
        {
            get { return m_DeviceList; }
        }

        protected override void DoStartAction()
        {
            // Restarting the action begins again at the first id.
            m_Index = 0;
            DisconnectNext();
        }

        private void DisconnectNext()
        {
            IQuaneVelProjectNode node = null;
            // Ids with no project node are skipped, and so are nodes already Offline; m_Index
            // moves past each id before the check. An empty or all-offline list ends in Done at
            // once.
            while (node == null && m_Index < m_DeviceList.Count)
            {
                node = clsActionRemoveDevices.FindProjectNode(Addin, m_DeviceList[m_Index]);
                m_Index++;
                if (node != null && node.OnlineState == QuaneVelEnumNodeOnlineState.Offline)
                {
                    node = null;
                }
            }

            if (node == null)
            {
                SetState(enumActionState.Done);
            }
            else
            {
                clsActionDisconnectNode action = new clsActionDisconnectNode(Addin, node, false);
                action.StateChanged += Disconnect_StateChanged;
                action.StartAction();
            }
        }

        private void Disconnect_StateChanged(object sender, enumActionState newstate)
        {
            if (newstate >= enumActionState.Done)
            {
                clsActionDisconnectNode action = (clsActionDisconnectNode)sender;
                // Detached and disposed before going on, so each child action is released once it
                // ends.
                action.StateChanged -= Disconnect_StateChanged;
                action.Dispose();

                if (newstate == enumActionState.Done)
                {
                    DisconnectNext();
                }
                else
                {
                    // A Canceled or Failed disconnect ends this action in the same state with the
                    // child's exception, leaving the remaining ids untouched.
                    SetException(action.Exception);
                    SetState(newstate);
                }
            }
        }
    }
}
