// Stand-in for the outside logging library (Privobex.Diagnostics): the process-wide logger and its messengers.
using System;
using System.Collections.Generic;

namespace Privobex.Diagnostics
{
    /// <summary>
    /// Hands each message to every registered messenger; with none registered, writes it to the console's error stream.
    /// </summary>
    public static class Logger
    {
        private static readonly List<IMessenger> messengers = new List<IMessenger>();

        public static void AddMessenger(IMessenger messenger)
        {
            messenger.Initialize();
            lock (messengers)
                messengers.Add(messenger);
        }

        public static void ClearMessengers()
        {
            IMessenger[] removed;
            lock (messengers)
            {
                removed = messengers.ToArray();
                messengers.Clear();
            }

            foreach (var messenger in removed)
                messenger.Terminate();
        }

        public static void Debug(string message) => Log(MessageLevel.Debug, message);
        public static void Information(string message) => Log(MessageLevel.Information, message);
        public static void Warning(string message) => Log(MessageLevel.Warning, message);
        public static void Error(string message) => Log(MessageLevel.Error, message);
        public static void Error(string message, Exception ex) => Log(MessageLevel.Error, message, null, ex?.ToString());

        public static void Log(MessageLevel level, string message, string category = null, string details = null)
        {
            var entry = new LogMessageEventArgs(level, message, details, category);
            IMessenger[] current;
            lock (messengers)
                current = messengers.ToArray();

            if (current.Length == 0)
            {
                if (level >= MessageLevel.Warning)
                    Console.Error.WriteLine(entry);
                return;
            }

            foreach (var messenger in current)
            {
                try
                {
                    messenger.Message(entry);
                }
                catch
                {
                    // A failing messenger must not stop the others or the caller.
                }
            }
        }
    }
}
