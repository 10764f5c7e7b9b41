using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Runs registered callbacks on the thread pool.
    /// </summary>
    public static class MTBThreadPool
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly List<WaitCallback> m_Callbacks = new List<WaitCallback>();

        /// <summary>
        /// Registers a callback.
        /// </summary>
        /// <returns>The ID that starts the callback</returns>
        public static int RegisterCallback(WaitCallback callback)
        {
            lock (m_Callbacks)
            {
                m_Callbacks.Add(callback);
                return m_Callbacks.Count - 1;
            }
        }

        /// <summary>
        /// Runs a registered callback with a parameter on the thread pool; an exception of the callback is logged.
        /// </summary>
        /// <param name="id">The ID of the callback.</param>
        /// <param name="parameter">The parameter of the callback.</param>
        public static void StartThread(int id, object parameter)
        {
            WaitCallback callback;

            lock (m_Callbacks)
                callback = m_Callbacks[id];

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    callback(parameter);
                }
                catch (Exception ex)
                {
                    log.Error("Thread " + callback.Method.Name + " failed", ex);
                }
            });
        }
    }
}
