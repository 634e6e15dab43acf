/*
 * The client's logger, written through log4net.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    /// <summary>
    /// Offers only Debug, Info and Warn, and Log4NetLog passes each call straight to the log4net
    /// logger it wraps; Warn's exception defaults to null.
    /// </summary>
    public interface ILog
    {
        void Debug(object message);
        void Info(object message);
        void Warn(object message, Exception exception = null);
    }

    public static class LogManager
    {
        /// <summary>
        /// Wraps a new object on each call around log4net's logger for the type, so output follows
        /// whatever log4net configuration the host set up.
        /// </summary>
        public static ILog GetLogger(Type type) => new Log4NetLog(log4net.LogManager.GetLogger(type));

        private class Log4NetLog : ILog
        {
            private readonly log4net.ILog _log;

            public Log4NetLog(log4net.ILog log)
            {
                _log = log;
            }

            public void Debug(object message) => _log.Debug(message);
            public void Info(object message) => _log.Info(message);
            public void Warn(object message, Exception exception = null) => _log.Warn(message, exception);
        }
    }
}
