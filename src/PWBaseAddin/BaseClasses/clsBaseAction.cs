using System;

namespace PWBaseAddin.BaseClasses
{
    /// <summary>
    /// Base of every asynchronous action. StartAction runs DoStartAction; the action reports its
    /// progress with SetState, which raises BeforeStateChanged and then StateChanged, and ends in
    /// Done, Canceled or Failed. A failure cause is kept with SetException.
    /// </summary>
    public abstract class clsBaseAction : clsPWBaseClass
    {
        public delegate void DelgateStateChangedEvent(object sender, enumActionState newstate);

        private clsPWBaseAddin m_Addin;
        private enumActionState m_State = enumActionState.NotStarted;
        private Exception m_Exception;

        public event DelgateStateChangedEvent BeforeStateChanged;
        public event DelgateStateChangedEvent StateChanged;

        #region Construction

        public clsBaseAction(clsPWBaseAddin addin)
        {
            m_Addin = addin;
        }

        protected override bool Dispose(bool disposing)
        {
            m_Addin = null;
            return base.Dispose(disposing);
        }

        #endregion

        #region Properties

        public clsPWBaseAddin Addin
        {
            get { return m_Addin; }
        }

        public enumActionState State
        {
            get { return m_State; }
        }

        public Exception Exception
        {
            get { return m_Exception; }
        }

        public object Tag { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Starts the action, also again after it ended. Returns false when it is running or
        /// disposed. An exception of DoStartAction ends the action in Failed.
        /// </summary>
        public bool StartAction()
        {
            if (IsDisposed || m_State == enumActionState.Running)
            {
                return false;
            }

            m_Exception = null;
            SetState(enumActionState.Running);
            try
            {
                DoStartAction();
            }
            catch (Exception e)
            {
                SetException(e);
                SetState(enumActionState.Failed);
            }
            return true;
        }

        /// <summary>Ends a running action in Canceled; returns false when it does not run.</summary>
        public virtual bool CancelAction()
        {
            bool running = m_State == enumActionState.Running;
            if (running)
            {
                SetState(enumActionState.Canceled);
            }
            return running;
        }

        protected abstract void DoStartAction();

        /// <summary>
        /// Stores the state and raises BeforeStateChanged, then StateChanged. Once the action has
        /// ended, a further end state is not reported again. The handler lists are copied before they
        /// run, so handlers may detach themselves and dispose the action.
        /// </summary>
        protected virtual void SetState(enumActionState state)
        {
            if (m_State >= enumActionState.Done && state >= enumActionState.Done)
            {
                return;
            }

            m_State = state;

            DelgateStateChangedEvent before = BeforeStateChanged;
            if (before != null)
            {
                before(this, state);
            }
            DelgateStateChangedEvent changed = StateChanged;
            if (changed != null)
            {
                changed(this, state);
            }
        }

        protected void SetException(Exception exception)
        {
            m_Exception = exception;
        }

        #endregion
    }
}
