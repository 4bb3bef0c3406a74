// Stand-in for the outside execution model (Privobex.BuildMaster.Execution): execution logs written to the store, status and progress, priority and resource pools.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Execution
{
    /// <summary>
    /// One log scope of an execution: created in the store when constructed, its messages stored as log entries,
    /// completed when disposed. Child scopes nest under it.
    /// </summary>
    public sealed class ScopedExecutionLog : ILogSink, IDisposable
    {
        private readonly object sync;
        private readonly List<ScopedExecutionLog> children = new List<ScopedExecutionLog>();
        private bool completed;

        private ScopedExecutionLog(int executionId, ScopedExecutionLog parent, string name)
        {
            this.ExecutionId = executionId;
            this.Parent = parent;
            this.Name = name ?? string.Empty;
            this.sync = parent?.sync ?? new object();
            this.ScopeSequence = DB.Executions_CreateLogScope(executionId, PrivobexLib.UTF8Encoding.GetBytes(this.Name), parent?.ScopeSequence, DateTime.UtcNow)
                ?? throw new InvalidOperationException($"Could not create a log scope for execution {executionId}.");
        }

        public int ExecutionId { get; }
        public int ScopeSequence { get; }
        public string Name { get; }
        public ScopedExecutionLog Parent { get; }

        /// <summary>Creates the root (unnamed) log scope of the execution.</summary>
        public static ScopedExecutionLog Create(int executionId) => new ScopedExecutionLog(executionId, null, string.Empty);

        public ScopedExecutionLog CreateChildScope(string name)
        {
            var child = new ScopedExecutionLog(this.ExecutionId, this, name);
            lock (this.sync)
                this.children.Add(child);
            return child;
        }

        public void Log(IMessage message)
        {
            var text = message is LogMessageEventArgs e && !string.IsNullOrEmpty(e.Details) ? message.Message + Environment.NewLine + e.Details : message.Message;
            lock (this.sync)
                DB.Executions_AddLogEntry(this.ExecutionId, this.ScopeSequence, (int)message.Level, PrivobexLib.UTF8Encoding.GetBytes(text ?? string.Empty), DateTime.UtcNow);
        }

        /// <summary>Completes this scope; later messages are still stored.</summary>
        public void Dispose()
        {
            lock (this.sync)
            {
                if (this.completed)
                    return;
                this.completed = true;
            }
            DB.Executions_CompleteLogScope(this.ExecutionId, this.ScopeSequence, DateTime.UtcNow);
        }

        /// <summary>Completes every scope still open in this tree, the innermost first.</summary>
        public Task CompleteAllAsync()
        {
            List<ScopedExecutionLog> open;
            lock (this.sync)
                open = this.children.ToList();
            foreach (var child in open)
                child.CompleteAllAsync();
            this.Dispose();
            return Task.CompletedTask;
        }
    }

    /// <summary>Writes stored messages into a log scope of an execution.</summary>
    public static class BatchLogger
    {
        public static void WriteLogMessages(DB.Context db, int executionId, int logScopeSequence, List<IMessage> messages)
        {
            foreach (var message in messages)
                db.Executions_AddLogEntryAsync(executionId, logScopeSequence, (int)message.Level, PrivobexLib.UTF8Encoding.GetBytes(message.Message ?? string.Empty), DateTime.UtcNow).GetAwaiter().GetResult();
        }
    }

    /// <summary>What an operation or statement is doing, as a tree with optional percentages.</summary>
    [Serializable]
    public sealed class OperationStatus
    {
        public OperationStatus(string shortDescription)
            : this(shortDescription, null, null, null)
        {
        }
        public OperationStatus(string shortDescription, string longDescription, int? percentComplete, IEnumerable<OperationStatus> children)
            : this(shortDescription, longDescription, percentComplete, children, null, null)
        {
        }
        public OperationStatus(string shortDescription, string longDescription, int? percentComplete, IEnumerable<OperationStatus> children, StatementProgress progress, string asyncTitle)
        {
            this.ShortDescription = shortDescription;
            this.LongDescription = longDescription;
            this.PercentComplete = progress?.Percent ?? percentComplete;
            this.StatementMessage = progress?.Message;
            this.Children = children?.ToList() ?? new List<OperationStatus>();
            this.AsyncTitle = asyncTitle;
        }

        public string ShortDescription { get; }
        public string LongDescription { get; }
        public int? PercentComplete { get; }
        public string StatementMessage { get; }
        public List<OperationStatus> Children { get; }
        public string AsyncTitle { get; }
    }

    /// <summary>The status of a running execution as the control channel reports it.</summary>
    [Serializable]
    public sealed class ActiveExecutionStatus
    {
        public ActiveExecutionStatus(OperationStatus status)
            : this(status, status?.PercentComplete)
        {
        }
        public ActiveExecutionStatus(OperationStatus status, int? percentComplete)
        {
            this.Status = status;
            this.PercentComplete = percentComplete;
        }

        public OperationStatus Status { get; }
        public int? PercentComplete { get; }
    }

    public sealed class OperationProgress
    {
        public OperationProgress(int? percent, string message)
        {
            this.Percent = percent;
            this.Message = message;
        }

        public int? Percent { get; }
        public string Message { get; }
        public StatementProgress StatementProgress => new StatementProgress(this.Percent, this.Message);
    }

    /// <summary>An execution run inside another one's operation, sharing its log.</summary>
    public interface INestedExecution
    {
        void SetAdditionalVariables(Dictionary<RuntimeVariableName, IRuntimeVariable> variables);
        OperationProgress GetProgress();
    }
}

namespace Privobex.BuildMaster.Execution.PriorityManager
{
    /// <summary>Run slots of executions. Only extension operations take slots, and none is loaded here, so a finished execution holds none.</summary>
    public sealed class ExecutionPriorityManager
    {
        public static ExecutionPriorityManager Instance { get; } = new ExecutionPriorityManager();

        public void ExecutionFinished(int executionId)
        {
        }
    }
}

namespace Privobex.BuildMaster.Execution.ResourcePools
{
    /// <summary>Named resources an execution holds. Only extension operations acquire them, and none is loaded here, so a finished execution holds none.</summary>
    public sealed class ResourcePoolManager
    {
        public static ResourcePoolManager Instance { get; } = new ResourcePoolManager();

        public void ReleaseAllForExecution(int executionId)
        {
        }
    }
}
