/*
 * Runs a data transfer between the project and a device, wrapping it in a connect and a disconnect
 * when the device starts offline. The chain is driven by callbacks. DoStartAction either starts a
 * clsActionConnectNode or calls Transfer, and the transfer reply calls Finish. Finish either
 * starts a clsActionDisconnectNode, whose end calls Finish again, or reports the end state.
 * m_Connected carries whether this action opened the connection, and Exception carries the first
 * failure through the chain.
 */
using System;

using PWBaseAddin.BaseClasses;
using PWID.Enumerations;
using PWID.Exceptions;
using PWID.Interfaces;
using PWUtil5;

namespace PWBaseAddin.ActionClasses
{
    /// <summary>
    /// Loads the data of a device from it (upload) or stores it to it (download). A device that is
    /// offline is connected first and disconnected afterwards, also after a failed transfer. Ends in
    /// Done, or in Failed with the first exception.
    /// </summary>
    public abstract class clsActionTransferWithConnect : clsBaseAction
    {
        private IQuaneVelProjectNode m_Node;
        /// <summary>
        /// true loads from the device and false stores to it; the value is passed straight to
        /// BeginTransferData.
        /// </summary>
        private bool m_Upload;
        /// <summary>
        /// True only between a successful connect by this action and the start of its disconnect,
        /// so a device that was already online is left online.
        /// </summary>
        private bool m_Connected;

        #region Construction

        protected clsActionTransferWithConnect(clsPWBaseAddin addin, IQuaneVelProjectNode node, bool upload)
            : base(addin)
        {
            m_Node = node;
            m_Upload = upload;
        }

        protected override bool Dispose(bool disposing)
        {
            m_Node = null;
            return base.Dispose(disposing);
        }

        #endregion

        protected override void DoStartAction()
        {
            m_Connected = false;
            // Only Offline triggers a connect; every other online state transfers directly.
            if (m_Node.OnlineState == QuaneVelEnumNodeOnlineState.Offline)
            {
                clsActionConnectNode action = new clsActionConnectNode(Addin, m_Node, false);
                action.StateChanged += Connect_StateChanged;
                action.StartAction();
            }
            else
            {
                Transfer();
            }
        }

        private void Transfer()
        {
            if (m_Node.BeginTransferData(clsGuid.GetGuid(false), m_Upload, Node_TransferData, null) == null)
            {
                SetException(new QuaneVelExceptionInternalError("TransferData: Begin function returned null"));
                // Goes through Finish, not SetState, so a connection made for the transfer is
                // still closed.
                Finish();
            }
        }

        /// <summary>Disconnects what this action connected, then reports the end state.</summary>
        private void Finish()
        {
            if (m_Connected)
            {
                // Cleared before the disconnect starts, so the second Finish call, from
                // Disconnect_StateChanged, reports the end state instead of disconnecting again.
                m_Connected = false;
                clsActionDisconnectNode action = new clsActionDisconnectNode(Addin, m_Node, false);
                action.StateChanged += Disconnect_StateChanged;
                action.StartAction();
            }
            else
            {
                // The end state comes from Exception alone. For example, a failed transfer
                // followed by a clean disconnect ends in Failed with the transfer's exception.
                SetState(Exception == null ? enumActionState.Done : enumActionState.Failed);
            }
        }

        #region Event Handling

        private void Node_TransferData(IAsyncResult result)
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                m_Node.EndTransferData(result);
            }
            catch (Exception e)
            {
                SetException(e);
            }
            Finish();
        }

        private void Connect_StateChanged(object sender, enumActionState newstate)
        {
            if (newstate >= enumActionState.Done)
            {
                clsBaseAction action = (clsBaseAction)sender;
                action.StateChanged -= Connect_StateChanged;
                if (newstate == enumActionState.Done)
                {
                    m_Connected = true;
                    Transfer();
                }
                else
                {
                    // A Canceled connect also ends this action in Failed; no transfer and no
                    // disconnect follow.
                    SetException(action.Exception);
                    SetState(enumActionState.Failed);
                }
                action.Dispose();
            }
        }

        private void Disconnect_StateChanged(object sender, enumActionState newstate)
        {
            if (newstate >= enumActionState.Done)
            {
                clsBaseAction action = (clsBaseAction)sender;
                action.StateChanged -= Disconnect_StateChanged;
                // A disconnect failure is recorded only when the transfer left no exception, so
                // the first failure wins.
                if (newstate != enumActionState.Done && Exception == null)
                {
                    SetException(action.Exception);
                }
                action.Dispose();
                Finish();
            }
        }

        #endregion
    }

    /// <summary>Load from device: connects the device when needed and loads its data.</summary>
    public class clsActionUploadNodeWithConnect : clsActionTransferWithConnect
    {
        public clsActionUploadNodeWithConnect(clsPWBaseAddin addin, IQuaneVelProjectNode node)
            : base(addin, node, true)
        {
        }
    }

    /// <summary>Store to device: connects the device when needed and stores its data.</summary>
    public class clsActionDownloadNodeWithConnect : clsActionTransferWithConnect
    {
        public clsActionDownloadNodeWithConnect(clsPWBaseAddin addin, IQuaneVelProjectNode node)
            : base(addin, node, false)
        {
        }
    }
}
