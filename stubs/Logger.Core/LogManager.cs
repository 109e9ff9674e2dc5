// Stand-in for the maker's logging library (namespace Logger.Core), which no registry serves.
// Only the members the program calls; every call hands on to log4net.
using System;

namespace Logger.Core
{
    public interface ILog
    {
        bool IsDebugEnabled { get; }
        void Debug(object message);
        void Debug(object message, Exception exception);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void Info(object message, Exception exception);
        void InfoFormat(string format, params object[] args);
        void Warn(object message);
        void Warn(object message, Exception exception);
        void WarnFormat(string format, params object[] args);
        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormat(string format, params object[] args);
        void Fatal(object message);
        void Fatal(object message, Exception exception);
        void FatalFormat(string format, params object[] args);
    }

    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            return new Log4NetLog(log4net.LogManager.GetLogger(type));
        }

        public static ILog GetLogger<T>()
        {
            return GetLogger(typeof(T));
        }

        private class Log4NetLog : ILog
        {
            private readonly log4net.ILog _log;

            internal Log4NetLog(log4net.ILog log)
            {
                _log = log;
            }

            public bool IsDebugEnabled { get { return _log.IsDebugEnabled; } }
            public void Debug(object message) { _log.Debug(message); }
            public void Debug(object message, Exception exception) { _log.Debug(message, exception); }
            public void DebugFormat(string format, params object[] args) { _log.DebugFormat(format, args); }
            public void Info(object message) { _log.Info(message); }
            public void Info(object message, Exception exception) { _log.Info(message, exception); }
            public void InfoFormat(string format, params object[] args) { _log.InfoFormat(format, args); }
            public void Warn(object message) { _log.Warn(message); }
            public void Warn(object message, Exception exception) { _log.Warn(message, exception); }
            public void WarnFormat(string format, params object[] args) { _log.WarnFormat(format, args); }
            public void Error(object message) { _log.Error(message); }
            public void Error(object message, Exception exception) { _log.Error(message, exception); }
            public void ErrorFormat(string format, params object[] args) { _log.ErrorFormat(format, args); }
            public void Fatal(object message) { _log.Fatal(message); }
            public void Fatal(object message, Exception exception) { _log.Fatal(message, exception); }
            public void FatalFormat(string format, params object[] args) { _log.FatalFormat(format, args); }
        }
    }
}
