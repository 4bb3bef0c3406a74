/*
 * Logs an execution's messages to one database action log entry, created lazily on the first Log
 * call by the subclass's CreateBuildExecutionActionLogEntry. Any Error message marks the run as
 * failed. Disposing completes the entry as Failed or Succeeded, but only if it was created.
 */
using System;
using System.Threading;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    internal abstract class DeploymentPlanExecuterBase : IDisposable, ILogger
    {
        private Lazy<int> actionLogEntryId;
        private bool disposed;

        protected DeploymentPlanExecuterBase()
        {
            // ExecutionAndPublication ensures concurrent first Log calls create only one entry.
            this.actionLogEntryId = new Lazy<int>(this.CreateBuildExecutionActionLogEntry, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public bool LoggedError { get; private set; }

        public void Log(MessageLevel level, string message)
        {
            if (level == MessageLevel.Error)
                this.LoggedError = true;

            // Reading Value creates the entry on the first call; later calls reuse the same id.
            DB.LegacyExecutions_AppendActionLog(this.actionLogEntryId.Value, (int)level, message);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract int CreateBuildExecutionActionLogEntry();

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls complete the entry only once.
            if (disposing && !this.disposed)
            {
                // Checking IsValueCreated avoids creating an entry just to close it.
                if (this.actionLogEntryId.IsValueCreated)
                    this.CloseBuildExecutionActionLogEntry(this.actionLogEntryId.Value);

                this.disposed = true;
            }
        }

        private void CloseBuildExecutionActionLogEntry(int buildExecutionActionGroupActionId) => 
            DB.LegacyExecutions_CompleteAction(buildExecutionActionGroupActionId, this.LoggedError ? LegacyExecutionStatus.Failed : LegacyExecutionStatus.Succeeded);
    }
}
