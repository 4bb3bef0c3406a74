/*
 * Runs a manual execution whose work is an object deserialized from the execution's persisted
 * configuration XML. ExecuteAsync opens a scoped log, then deserializes and runs that object with
 * a context carrying the execution id, a cancellation token and the log. Any exception is logged
 * rather than rethrown, the log is flushed, and the execution is finally marked complete with a
 * null status code. Cancel signals the token that the context gives to the running object, and
 * GetStatus asks that object for progress once it exists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.ManualExecutions;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class ManualExecution : ActiveExecution
    {
        private readonly Data.Tables.ManualExecutions_Extended exec;
        private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();
        /// <summary>
        /// The field is volatile, so GetStatus readers see the object assigned inside ExecuteAsync.
        /// </summary>
        private volatile ManualExecutions.ManualExecution current;

        public ManualExecution(Data.Tables.ManualExecutions_Extended exec)
        {
            this.exec = exec;
        }

        public override string Description => "Manual execution (" + this.exec.ExecutionType_Name + ")";

        /// <summary>
        /// Before deserialization finishes, or if it fails, current is null and the status carries
        /// neither a state nor a percentage.
        /// </summary>
        public override ActiveExecutionStatus GetStatus() => this.current?.GetProgress() ?? new ActiveExecutionStatus(null, null);

        public override void Cancel() => this.tokenSource?.Cancel();

        public override async Task ExecuteAsync()
        {
            try
            {
                using (var logger = ScopedExecutionLog.Create(this.exec.Execution_Id))
                {
                    try
                    {
                        // If the XML holds something other than a ManualExecution, the cast throws
                        // and the catch below logs it.
                        this.current = (ManualExecutions.ManualExecution)Persistence.DeserializeFromPersistedObjectXml(this.exec.Execution_Configuration);
                        await this.current.ExecuteAsync(new Context(this.exec.Execution_Id, this.tokenSource.Token, logger));
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and not rethrown, so the outer finally still
                        // records completion.
                        logger.LogError("Unhandled exception: " + ex.ToString());
                    }
                    finally
                    {
                        await logger.CompleteAllAsync();
                    }
                }
            }
            finally
            {
                // The outer finally records completion even if creating the logger or flushing it
                // throws. The full name is needed because the nested Context class hides
                // DB.Context here.
                await new Data.DB.Context(false).Executions_CompleteExecutionAsync(this.exec.Execution_Id, null);
            }
        }

        protected override void Dispose(bool disposing)
        {
            this.tokenSource.Dispose();            
            base.Dispose(disposing);
        }

        /// <summary>
        /// Carries the execution id, cancellation token and log to the deserialized execution. The
        /// token comes from tokenSource, so Cancel reaches the running work through it.
        /// </summary>
        private sealed class Context : IManualExecutionContext
        {
            public Context(int executionId, CancellationToken cancellationToken, ScopedExecutionLog log)
            {
                this.ExecutionId = executionId;
                this.CancellationToken = cancellationToken;
                this.Log = log;
            }

            public int ExecutionId { get; }
            public CancellationToken CancellationToken { get; }
            public ScopedExecutionLog Log { get; }
        }
    }
}
