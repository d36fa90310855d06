/*
 * Asks the host to switch one project node to a given online state and reports the asynchronous
 * outcome as Done or Failed. The two subclasses fix the target state to Online or Offline.
 * DoStartAction starts the host call and Node_SetOnlineState ends it.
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
    /// Brings a project node into an online state through the host. Ends in Done, or in Failed with
    /// the host's exception.
    /// </summary>
    public abstract class clsActionSetOnlineState : clsBaseAction
    {
        private IQuaneVelProjectNode m_Node;
        private QuaneVelEnumNodeOnlineState m_OnlineState;
        private bool m_Verbose;

        #region Construction

        protected clsActionSetOnlineState(clsPWBaseAddin addin, IQuaneVelProjectNode node, QuaneVelEnumNodeOnlineState onlinestate, bool verbose)
            : base(addin)
        {
            m_Node = node;
            m_OnlineState = onlinestate;
            m_Verbose = verbose;
        }

        protected override bool Dispose(bool disposing)
        {
            // Only the node is released; a later host callback returns early through IsDisposed.
            m_Node = null;
            return base.Dispose(disposing);
        }

        #endregion

        #region clsBaseAction

        protected override void DoStartAction()
        {
            // A null IAsyncResult ends the action in Failed at once with an internal error.
            if (m_Node.BeginSetOnlineState(clsGuid.GetGuid(false), m_OnlineState, m_Verbose, Node_SetOnlineState, null) == null)
            {
                SetException(new QuaneVelExceptionInternalError("SetOnlineState: Begin function returned null"));
                SetState(enumActionState.Failed);
            }
        }

        #endregion

        #region Async Callback

        private void Node_SetOnlineState(IAsyncResult result)
        {
            if (IsDisposed)
            {
                return;
            }

            // Done unless EndSetOnlineState throws; the host's exception is kept for the caller.
            enumActionState state = enumActionState.Done;
            try
            {
                m_Node.EndSetOnlineState(result);
            }
            catch (Exception e)
            {
                SetException(e);
                state = enumActionState.Failed;
            }
            SetState(state);
        }

        #endregion
    }

    /// <summary>Brings a project node online.</summary>
    public class clsActionConnectNode : clsActionSetOnlineState
    {
        /// <summary>
        /// Used with verbose false by clsActionTransferWithConnect to connect an offline device
        /// before a transfer.
        /// </summary>
        public clsActionConnectNode(clsPWBaseAddin addin, IQuaneVelProjectNode node, bool verbose)
            : base(addin, node, QuaneVelEnumNodeOnlineState.Online, verbose)
        {
        }
    }

    /// <summary>Takes a project node offline.</summary>
    public class clsActionDisconnectNode : clsActionSetOnlineState
    {
        /// <summary>
        /// clsActionDisconnectNodes and clsActionTransferWithConnect create it with verbose false.
        /// </summary>
        public clsActionDisconnectNode(clsPWBaseAddin addin, IQuaneVelProjectNode node, bool verbose)
            : base(addin, node, QuaneVelEnumNodeOnlineState.Offline, verbose)
        {
        }
    }
}
