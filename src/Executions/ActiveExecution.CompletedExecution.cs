using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal abstract partial class ActiveExecution
    {
        private sealed partial class CompletedExecution
        {
            /// <summary>
            /// An execution that could not be set up: it completes as an error with the message as its only
            /// log entry.
            /// </summary>
            public CompletedExecution(int executionId, string errorMessage)
                : this(executionId, Data.Domains.ExecutionStatus.Error, new IMessage[] { new LogMessageEventArgs(MessageLevel.Error, errorMessage) })
            {
            }
        }
    }
}
