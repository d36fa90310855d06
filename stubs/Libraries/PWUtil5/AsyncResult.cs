// Replacement for the utility library PWUtil5: an IAsyncResult without a result value, and the
// factory that runs a worker on the thread pool and ends it.
using System;
using System.Threading;

namespace PWUtil5
{
    /// <summary>Completed once with SetAsCompleted; EndInvoke waits and rethrows the stored exception.</summary>
    public class AsyncResultNoResult : IAsyncResult
    {
        private readonly AsyncCallback m_Callback;
        private readonly object m_State;
        private readonly ManualResetEvent m_WaitHandle = new ManualResetEvent(false);
        private Exception m_Exception;
        private bool m_CompletedSynchronously;
        private int m_Completed;

        public AsyncResultNoResult(AsyncCallback callback, object state)
        {
            m_Callback = callback;
            m_State = state;
        }

        public object AsyncState
        {
            get { return m_State; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get { return m_WaitHandle; }
        }

        public bool CompletedSynchronously
        {
            get { return m_CompletedSynchronously; }
        }

        public bool IsCompleted
        {
            get { return m_Completed != 0; }
        }

        public void SetAsCompleted(Exception exception, bool completedsynchronously = false)
        {
            if (Interlocked.Exchange(ref m_Completed, 1) != 0)
            {
                throw new InvalidOperationException("The result was already completed.");
            }
            m_Exception = exception;
            m_CompletedSynchronously = completedsynchronously;
            m_WaitHandle.Set();
            if (m_Callback != null)
            {
                m_Callback(this);
            }
        }

        public void EndInvoke()
        {
            m_WaitHandle.WaitOne();
            if (m_Exception != null)
            {
                throw m_Exception;
            }
        }
    }

    /// <summary>Parameters of a worker started with AsyncResultFactory.StartAction.</summary>
    public class ActionParameterResult
    {
        public ActionParameterResult(AsyncResultNoResult asyncresult)
        {
            AsyncResult = asyncresult;
        }

        public IAsyncResult AsyncResult { get; private set; }
    }

    public class ActionParameterResult3<T1, T2, T3> : ActionParameterResult
    {
        public ActionParameterResult3(AsyncResultNoResult asyncresult, string invokeid, T1 result1, T2 result2, T3 result3)
            : base(asyncresult)
        {
            Result1 = result1;
            Result2 = result2;
            Result3 = result3;
        }

        public T1 Result1 { get; private set; }
        public T2 Result2 { get; private set; }
        public T3 Result3 { get; private set; }
    }

    public static class AsyncResultFactory
    {
        /// <summary>Runs action(parameter) on the thread pool; returns the parameter's async result, if any.</summary>
        public static IAsyncResult StartAction(object parameter, WaitCallback action)
        {
            ThreadPool.QueueUserWorkItem(action, parameter);
            ActionParameterResult actionparameter = parameter as ActionParameterResult;
            return actionparameter == null ? null : actionparameter.AsyncResult;
        }

        /// <summary>Waits for the operation and rethrows the exception it completed with.</summary>
        public static void EndAction(IAsyncResult result)
        {
            ((AsyncResultNoResult)result).EndInvoke();
        }
    }
}
