// Stand-in for the outside logging library (Privobex.Diagnostics): message levels, messages and log sinks.
using System;

namespace Privobex.Diagnostics
{
    public enum MessageLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }

    public interface IMessage
    {
        MessageLevel Level { get; }
        string Message { get; }
    }

    public interface ILogSink
    {
        void Log(IMessage message);
    }

    public interface IMessenger
    {
        void Initialize();
        void Message(IMessage message);
        void Terminate();
    }

    public class LogMessageEventArgs : EventArgs, IMessage
    {
        public LogMessageEventArgs(MessageLevel level, string message, string details = null, string category = null)
        {
            this.Level = level;
            this.Message = message;
            this.Details = details;
            this.Category = category;
        }

        public MessageLevel Level { get; }
        public string Message { get; }
        public string Details { get; }
        public string Category { get; }

        public override string ToString() => string.IsNullOrEmpty(this.Details) ? $"{this.Level}: {this.Message}" : $"{this.Level}: {this.Message} ({this.Details})";
    }

    /// <summary>
    /// Helpers that write a message of one level to any <see cref="ILogSink"/>.
    /// </summary>
    public static class LogSink
    {
        public static void Log(this ILogSink log, MessageLevel level, string message, string details = null) => log.Log(new LogMessageEventArgs(level, message, details));
        public static void LogDebug(this ILogSink log, string message, string details = null) => log.Log(MessageLevel.Debug, message, details);
        public static void LogInformation(this ILogSink log, string message) => log.Log(MessageLevel.Information, message);
        public static void LogWarning(this ILogSink log, string message) => log.Log(MessageLevel.Warning, message);
        public static void LogError(this ILogSink log, string message, string details = null) => log.Log(MessageLevel.Error, message, details);
        public static void LogError(this ILogSink log, string message, Exception ex) => log.Log(MessageLevel.Error, message, ex?.ToString());
    }
}
