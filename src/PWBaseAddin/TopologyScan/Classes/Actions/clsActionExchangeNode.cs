/*
 * Replaces an existing project node through the UI kernel's asynchronous ExchangeProjectNode call
 * and exposes the resulting node as NewDevice. DoStartAction sets the scan engine's
 * BlockUpdateOnAddNode flag before the call. SetState clears the flag on Done, Error or Canceled,
 * and Dispose clears it as well. The kernel callback finishes the action: a returned node ends it
 * Done, while a null node or an exception ends it in Error.
 */
using System;

using PWBaseAddin.BaseClasses;
using PWID.Interfaces;
using PWUtil5;

namespace PWBaseAddin.TopologyScan.Classes.Actions
{
    /// <summary>
    /// Exchanges a node in the topology using the ui kernel.
    /// </summary>
    public class clsActionExchangeNode : clsBaseAction
    {

        #region "Private members"

        /// <summary>
        /// Node to be exchanged; a null node makes the action fail at start.
        /// </summary>
        private IQuaneVelProjectNode m_ProjectNode;

        /// <summary>
        /// Node returned by the kernel; null until the callback succeeds.
        /// </summary>
        private IQuaneVelProjectNode m_NewProjectNode;

        /// <summary>
        /// Only stored and exposed; the exchange itself does not use it.
        /// </summary>
        private clsTopologyNode m_ParentNode;

        /// <summary>
        /// Its BlockUpdateOnAddNode flag is set true at start and set back to false when the action
        /// ends.
        /// </summary>
        private clsScanEngine m_ScanEngine;

        #endregion

        #region "Constructors / Destructors"

        public clsActionExchangeNode(clsPWBaseAddin addin, IQuaneVelProjectNode node, clsScanEngine scanengine, clsTopologyNode parentnode)
            : base(addin)
        {
            m_ProjectNode = node;
            m_ScanEngine = scanengine;
            m_ParentNode = parentnode;
        }

        /// <summary>
        /// Clears the block flag on disposal, so the scan engine is not left blocked when the
        /// action is disposed before reaching a terminal state.
        /// </summary>
        protected override bool Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_ScanEngine != null)
                {
                    m_ScanEngine.BlockUpdateOnAddNode = false;
                }
            }

            m_ProjectNode = null;
            m_NewProjectNode = null;
            m_ParentNode = null;
            m_ScanEngine = null;

            return base.Dispose(disposing);
        }

        #endregion

        #region "Properties"

        public IQuaneVelProjectNode NewDevice
        {
            get { return m_NewProjectNode; }
        }

        public clsScanEngine ScanEngine
        {
            get { return m_ScanEngine; }
        }

        public clsTopologyNode ParentNode
        {
            get { return m_ParentNode; }
        }
        #endregion

        #region "Interface IClsBaseClass"

        protected override void DoStartAction()
        {
            bool error;

            error = false;

            if (m_ProjectNode == null)
            {
                SetException(new PWID.Exceptions.QuaneVelExceptionInternalError("No project node defined"));
                SetState(enumActionState.Error);
                error = true;
            }

            if (error == false)
            {
                IQuaneVelUIKernelAction kernel = (IQuaneVelUIKernelAction)this.Addin.UIKernel;
                m_ScanEngine.BlockUpdateOnAddNode = true;

                // The completion callback is handed to BeginExchangeProjectNode. A null async
                // result means the call did not start, and SetState(Error) then also releases the
                // block flag.
                if (kernel.BeginExchangeProjectNode(clsGuid.GetGuid(false), m_ProjectNode, this.UIKernelAction_ExchangeProjectNode, null) == null)
                {
                    SetException(new PWID.Exceptions.QuaneVelExceptionInternalError("Error starting exchange: Begin function returned null"));
                    SetState(enumActionState.Error);
                }
            }
        }

        protected override void SetState(enumActionState state)
        {
            switch (state)
            {
                case enumActionState.Done:
                case enumActionState.Error:
                case enumActionState.Canceled:
                    if (m_ScanEngine != null)
                    {
                        m_ScanEngine.BlockUpdateOnAddNode = false;
                    }
                    break;
            }

            base.SetState(state);
        }

        #endregion

        #region "Private methods"

        /// <summary>
        /// Runs as the kernel's completion callback. A null node from EndExchangeProjectNode is
        /// reported as a user cancel unless an exception is already set, and an exception thrown by
        /// EndExchangeProjectNode is stored. Either way the action ends in Error, which also clears
        /// the block flag.
        /// </summary>
        private void UIKernelAction_ExchangeProjectNode(IAsyncResult result)
        {
            IQuaneVelUIKernelAction kernel = (IQuaneVelUIKernelAction)this.Addin.UIKernel;
            bool ok = false;

            try
            {
                m_NewProjectNode = kernel.EndExchangeProjectNode(result);

                ok = (m_NewProjectNode != null);

                if (!ok)
                {
                    if (this.Exception == null)
                    {
                        SetException(new PWID.Exceptions.QuaneVelExceptionUserCancel("ExchangeProjectNode failed"));
                    }
                }
            }
            catch (Exception e)
            {
                SetException(e);
            }

            if (ok == true)
            {
                SetState(enumActionState.Done);
            }
            else
            {
                SetState(enumActionState.Error);
            }
        }
        #endregion
    }
}
