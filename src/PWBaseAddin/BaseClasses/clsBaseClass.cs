using System;

namespace PWBaseAddin.BaseClasses
{
    /// <summary>
    /// Root of the plug-in's disposable objects. Dispose() runs the virtual Dispose(true) once;
    /// every override ends with "return base.Dispose(disposing)".
    /// </summary>
    public class clsBaseClass : IDisposable
    {
        private bool m_IsDisposed;

        #region Dispose

        public bool IsDisposed
        {
            get { return m_IsDisposed; }
        }

        public void Dispose()
        {
            if (!m_IsDisposed)
            {
                Dispose(true);
            }
        }

        /// <summary>Returns true when this call disposed the object.</summary>
        protected virtual bool Dispose(bool disposing)
        {
            bool disposednow = !m_IsDisposed;
            m_IsDisposed = true;
            return disposednow;
        }

        #endregion
    }
}
