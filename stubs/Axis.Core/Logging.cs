// Stand-in for the vendor logging library Axis.Core.Logging (not served by any registry).
// Log entries at or above Log.MinimumLevel are written as lines to Log.Output, standard error by default.
namespace Axis.Core.Logging
{
    using Axis.Core.Logging.Private;

    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
    }

    public interface ILog
    {
        void Trace(object message);

        void Trace(string format, params object[] args);

        void Debug(object message);

        void Debug(string format, params object[] args);

        void Debug(Func<string> message);

        void Info(object message);

        void Info(string format, params object[] args);

        void Warn(object message);

        void Warn(string format, params object[] args);

        void Error(object message);

        void Error(string format, params object[] args);
    }

    public static class Log
    {
        private static readonly Logger Shared = new("Log");

        public static TextWriter Output { get; set; } = Console.Error;

        public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

        public static ILog Create() => new Logger(new System.Diagnostics.StackFrame(1).GetMethod()?.DeclaringType?.Name ?? "Log");

        public static void Trace(object message) => Shared.Trace(message);

        public static void Trace(string format, params object[] args) => Shared.Trace(format, args);

        public static void Debug(object message) => Shared.Debug(message);

        public static void Debug(string format, params object[] args) => Shared.Debug(format, args);

        public static void Debug(Func<string> message) => Shared.Debug(message);

        public static void Info(object message) => Shared.Info(message);

        public static void Info(string format, params object[] args) => Shared.Info(format, args);

        public static void Warn(object message) => Shared.Warn(message);

        public static void Warn(string format, params object[] args) => Shared.Warn(format, args);

        public static void Error(object message) => Shared.Error(message);

        public static void Error(string format, params object[] args) => Shared.Error(format, args);
    }
}

namespace Axis.Core.Logging.Private
{
    internal sealed class Logger(string name) : ILog
    {
        public void Trace(object message) => Write(LogLevel.Trace, message);

        public void Trace(string format, params object[] args) => Write(LogLevel.Trace, format, args);

        public void Debug(object message) => Write(LogLevel.Debug, message);

        public void Debug(string format, params object[] args) => Write(LogLevel.Debug, format, args);

        public void Debug(Func<string> message)
        {
            if (Log.MinimumLevel <= LogLevel.Debug)
            {
                Write(LogLevel.Debug, message());
            }
        }

        public void Info(object message) => Write(LogLevel.Info, message);

        public void Info(string format, params object[] args) => Write(LogLevel.Info, format, args);

        public void Warn(object message) => Write(LogLevel.Warn, message);

        public void Warn(string format, params object[] args) => Write(LogLevel.Warn, format, args);

        public void Error(object message) => Write(LogLevel.Error, message);

        public void Error(string format, params object[] args) => Write(LogLevel.Error, format, args);

        private void Write(LogLevel level, string format, object[] args) =>
            Write(level, args is { Length: > 0 } ? string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args) : format);

        private void Write(LogLevel level, object message)
        {
            if (level >= Log.MinimumLevel)
            {
                Log.Output.WriteLine($"{DateTime.Now:O} {level} {name}: {message}");
            }
        }
    }
}
