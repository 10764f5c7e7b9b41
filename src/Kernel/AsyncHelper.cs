using System;
using System.Threading;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Raises events on the thread pool.
    /// </summary>
    public static class AsyncHelper
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Calls the handler with the arguments on the thread pool; an exception of the handler is logged.
        /// </summary>
        /// <param name="sourceName">Unique name of the object that raises the event.</param>
        /// <param name="handler">Handler to call.</param>
        /// <param name="args">Arguments of the handler.</param>
        public static void FireAndForget(string sourceName, Delegate handler, params object[] args)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (Exception ex)
                {
                    log.Error("Event handler of " + sourceName + " failed", ex);
                }
            });
        }

        /// <summary>
        /// Calls the handler with the arguments on the thread pool; an exception of the handler is logged.
        /// </summary>
        /// <param name="handler">Handler to call.</param>
        /// <param name="args">Arguments of the handler.</param>
        public static void FireAndForgetRaw(Delegate handler, object[] args)
        {
            FireAndForget(string.Empty, handler, args);
        }

        /// <summary>
        /// Logs an exception that occurred while raising an event.
        /// </summary>
        /// <param name="ex">The exception.</param>
        /// <param name="eventHandler">The event.</param>
        public static void TraceEventException(Exception ex, Delegate eventHandler)
        {
            log.Error("Raising the event " + (eventHandler == null ? string.Empty : eventHandler.Method.Name) + " failed", ex);
        }
    }
}
