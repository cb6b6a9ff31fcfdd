/*
 * Supplies a log4net logger that accepts every call and does nothing. Every level check returns
 * false, every logging and formatting method has an empty body, and no repository is exposed. The
 * class implements ILog, ILoggerWrapper and ILogger together, so one object can be passed wherever
 * any of those interfaces is expected.
 */
using System;
using log4net;
using log4net.Core;
using log4net.Repository;

namespace com.garsato.fms.servercache.proxy
{
    #pragma warning disable 1591
    public class NoOpLog : ILog, ILoggerWrapper, ILogger
    {
        /// <summary>
        /// Returns a new instance on each read; as an ILogger it too drops every event.
        /// </summary>
        public ILogger Logger => new NoOpLog();

        /// <summary>
        /// The same fixed name, taken from the class name, for every instance.
        /// </summary>
        public string Name => nameof(NoOpLog);
        /// <summary>
        /// No repository backs this logger, so callers that read Repository get null and must check
        /// for it.
        /// </summary>
        public ILoggerRepository Repository => null;
        /// <summary>
        /// False for every level, so code that checks before building an event never builds one.
        /// </summary>
        public bool IsEnabledFor(Level level) => false;
        /// <summary>
        /// Both ILogger entry points drop the event, along with any exception passed in.
        /// </summary>
        public void Log(Type callerStackBoundaryDeclaringType, Level level, object message, Exception exception) {}
        public void Log(LoggingEvent logEvent) {}

        /// <summary>
        /// Callers that test these flags before composing a message skip the string building as
        /// well as the output.
        /// </summary>
        public bool IsDebugEnabled => false;
        public bool IsErrorEnabled => false;
        public bool IsFatalEnabled => false;
        public bool IsInfoEnabled => false;
        public bool IsWarnEnabled => false;

        /// <summary>
        /// The format overloads never touch their arguments, so a malformed format string raises
        /// nothing here.
        /// </summary>
        public void Debug(object message) {}
        public void Debug(object message, Exception exception) {}
        public void DebugFormat(string format, object obj1) {}
        public void DebugFormat(string format, object obj1, object obj2) {}
        public void DebugFormat(string format, object obj1, object obj2, object obj3) {}
        public void DebugFormat(string format, params object[] args) {}
        public void DebugFormat(IFormatProvider provider, string format, params object[] args) {}
        public void Error(object message) {}
        public void Error(object message, Exception exception) {}
        public void ErrorFormat(string format, object obj1) {}
        public void ErrorFormat(string format, object obj1, object obj2) {}
        public void ErrorFormat(string format, object obj1, object obj2, object obj3) {}
        public void ErrorFormat(string format, params object[] args) {}
        public void ErrorFormat(IFormatProvider provider, string format, params object[] args) {}
        public void Fatal(object message) {}
        public void Fatal(object message, Exception exception) {}
        public void FatalFormat(string format, object obj1) {}
        public void FatalFormat(string format, object obj1, object obj2) {}
        public void FatalFormat(string format, object obj1, object obj2, object obj3) {}
        public void FatalFormat(string format, params object[] args) {}
        public void FatalFormat(IFormatProvider provider, string format, params object[] args) {}
        public void Info(object message) {}
        public void Info(object message, Exception exception) {}
        public void InfoFormat(string format, object obj1) {}
        public void InfoFormat(string format, object obj1, object obj2) {}
        public void InfoFormat(string format, object obj1, object obj2, object obj3) {}
        public void InfoFormat(string format, params object[] args) {}
        public void InfoFormat(IFormatProvider provider, string format, params object[] args) {}
        public void Warn(object message) {}
        public void Warn(object message, Exception exception) {}
        public void WarnFormat(string format, object obj1) {}
        public void WarnFormat(string format, object obj1, object obj2) {}
        public void WarnFormat(string format, object obj1, object obj2, object obj3) {}
        public void WarnFormat(string format, params object[] args) {}
        public void WarnFormat(IFormatProvider provider, string format, params object[] args) {}
    }
}
