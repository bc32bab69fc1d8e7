/*
 * Declares a logging contract with methods per severity, most taking a composite format string
 * plus arguments, with exception-carrying overloads and an entry point that picks the level at run
 * time.
 */
using System;

namespace Dravodor.AutoUpdater.Model
{
    public interface ILog
    {
        /// <summary>
        /// The attribute marks format as a composite format string, so tooling can check its
        /// placeholders against args.
        /// </summary>
        [Common.Logging.Factory.StringFormatMethod("format")]
        void Debug(string format, params object[] args);

        [Common.Logging.Factory.StringFormatMethod("format")]
        void Info(string format, params object[] args);

        [Common.Logging.Factory.StringFormatMethod("format")]
        void Warn(string format, params object[] args);

        [Common.Logging.Factory.StringFormatMethod("format")]
        void Error(string format, params object[] args);

        /// <summary>
        /// Logs only the exception, with no message.
        /// </summary>
        void Error(Exception ex);

        [Common.Logging.Factory.StringFormatMethod("format")]
        void Error(Exception ex, string format, params object[] args);

        [Common.Logging.Factory.StringFormatMethod("format")]
        void Fatal(Exception ex, string format, params object[] args);

        /// <summary>
        /// The level is given as an NLog LogLevel, so callers depend on NLog.
        /// </summary>
        [Common.Logging.Factory.StringFormatMethod("format")]
        void Log(NLog.LogLevel logLevel, string format, params object[] args);
    }
}
