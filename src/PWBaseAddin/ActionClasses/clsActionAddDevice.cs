/*
 * Asks the host project to create a device under m_Parent, either from a catalogue entry or by
 * pasting a clipboard node, and turns the asynchronous reply into the action's end state.
 * DoStartAction starts the host call, and Project_AddProjectNode receives the reply and ends the
 * action.
 */
using System;

using PWBaseAddin.BaseClasses;
using PWID.Exceptions;
using PWID.Interfaces;
using PWUtil5;

namespace PWBaseAddin.ActionClasses
{
    /// <summary>
    /// Adds a new device under a parent project node, from a catalogue entry or from the clipboard.
    /// Ends in Done with NewDevice set, in Canceled when the user cancelled, or in Failed with the
    /// host's exception.
    /// </summary>
    public class clsActionAddDevice : clsBaseAction
    {
        private IQuaneVelProjectNode m_Parent;
        private IQuaneVelCatalogueNode m_CatalogueNode;
        private IQuaneVelClipboardNode m_ClipboardNode;
        /// <summary>
        /// Only used on the catalogue path; the clipboard constructor leaves it false.
        /// </summary>
        private bool m_Select;
        private bool m_Verbose;
        /// <summary>
        /// Set by the completion callback; null until then and after Dispose.
        /// </summary>
        private IQuaneVelProjectNode m_NewDevice;

        #region Construction

        public clsActionAddDevice(clsPWBaseAddin addin, IQuaneVelProjectNode parent, IQuaneVelCatalogueNode catnode, bool select, bool verbose)
            : base(addin)
        {
            m_Parent = parent;
            m_CatalogueNode = catnode;
            m_Select = select;
            m_Verbose = verbose;
        }

        public clsActionAddDevice(clsPWBaseAddin addin, IQuaneVelProjectNode parent, IQuaneVelClipboardNode clipnode, bool verbose)
            : base(addin)
        {
            m_Parent = parent;
            m_ClipboardNode = clipnode;
            m_Verbose = verbose;
        }

        /// <summary>
        /// Drops the node references; a reply arriving later is ignored through IsDisposed in the
        /// callback.
        /// </summary>
        protected override bool Dispose(bool disposing)
        {
            m_Parent = null;
            m_CatalogueNode = null;
            m_ClipboardNode = null;
            m_NewDevice = null;
            return base.Dispose(disposing);
        }

        #endregion

        /// <summary>The created project node after Done.</summary>
        public IQuaneVelProjectNode NewDevice
        {
            get { return m_NewDevice; }
        }

        protected override void DoStartAction()
        {
            IQuaneVelProject project = Addin.UIKernel.QuaneVelKernel.Project;
            IAsyncResult result;

            // A clipboard node takes precedence. With neither node given, the catalogue path is
            // used with a null entry.
            if (m_ClipboardNode != null)
            {
                result = project.BeginAddProjectNode(clsGuid.GetGuid(false), m_Parent, m_ClipboardNode, m_Verbose, Project_AddProjectNode, null);
            }
            else
            {
                result = project.BeginAddProjectNode(clsGuid.GetGuid(false), m_Parent, m_CatalogueNode, m_Select, m_Verbose, Project_AddProjectNode, null);
            }

            // Without an IAsyncResult the action ends here in Failed rather than waiting for the
            // callback.
            if (result == null)
            {
                SetException(new QuaneVelExceptionInternalError("AddProjectNode: Begin function returned null"));
                SetState(enumActionState.Failed);
            }
        }

        private void Project_AddProjectNode(IAsyncResult result)
        {
            // After Dispose the reply is dropped without a state change.
            if (IsDisposed)
            {
                return;
            }

            enumActionState state;
            try
            {
                m_NewDevice = Addin.UIKernel.QuaneVelKernel.Project.EndAddProjectNode(result);
                // A null node from the host counts as a user cancel, not as a failure.
                state = m_NewDevice != null ? enumActionState.Done : enumActionState.Canceled;
            }
            catch (Exception e)
            {
                SetException(e);
                state = enumActionState.Failed;
            }
            SetState(state);
        }
    }
}
