/*
 * Collects log messages in memory and summarizes them. Every member locks the same list, so
 * messages can be added while others are being read. Error is true when any message is at Error
 * level or above, and StatusCode turns the highest level into an execution status string.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class MiniLogger : ILogSink
    {
        private readonly List<IMessage> messages = new List<IMessage>();

        public bool Error
        {
            get
            {
                lock (this.messages)
                    return this.messages.Any(m => m.Level >= MessageLevel.Error);
            }
        }

        public IEnumerable<IMessage> Messages
        {
            get
            {
                // The messages are copied to an array, so callers enumerate a snapshot outside the
                // lock.
                lock (this.messages)
                    return this.messages.ToArray();
            }
        }

        public string StatusCode
        {
            get
            {
                lock (this.messages)
                {
                    // With no messages the status is Normal.
                    if (this.messages.Count == 0)
                        return ExecutionStatus.Normal;

                    // Only a highest level of Warning or Error changes the result. For example,
                    // one Warning and one Error give Error, and every other highest level gives
                    // Normal.
                    return this.messages.Max(m => m.Level) switch
                    {
                        MessageLevel.Warning => ExecutionStatus.Warning,
                        MessageLevel.Error => ExecutionStatus.Error,
                        _ => ExecutionStatus.Normal
                    };
                }
            }
        }

        public void Log(IMessage message)
        {
            lock (this.messages)
                this.messages.Add(message);
        }
    }
}
