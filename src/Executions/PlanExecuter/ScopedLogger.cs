using System;
using System.Threading;
using Privobex.BuildMaster.Execution;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    /// <summary>
    /// The engine's log scope over the execution log: the root scope is the executer's root execution log,
    /// any other one is a child scope of its parent's, created in the store when first written to. A scope
    /// with references (an operation's) is completed when the last reference is released.
    /// </summary>
    internal sealed class ScopedLogger : ActiveNamedScope, ILogSink
    {
        private readonly Lazy<ScopedExecutionLog> scope;
        private int references;

        public ScopedLogger(BuildMasterExecuter executer, ScopeIdentifier current, ActiveNamedScope parent)
            : base(current, parent)
        {
            this.scope = new Lazy<ScopedExecutionLog>(() => parent is ScopedLogger parentLogger ? parentLogger.Scope.CreateChildScope(this.Current.Name) : executer.RootExecutionLog);
        }

        public ScopedExecutionLog Scope => this.scope.Value;

        public override void Log(LogLevel level, string message) => this.Log((MessageLevel)level, message);
        public void Log(MessageLevel level, string message) => this.Scope.Log(new LogMessageEventArgs(level, message));
        void ILogSink.Log(IMessage message) => this.Scope.Log(message);

        public void AddReference() => Interlocked.Increment(ref this.references);

        public void Release()
        {
            if (Interlocked.Decrement(ref this.references) == 0 && this.Parent != null && this.scope.IsValueCreated)
                this.scope.Value.Dispose();
        }
    }
}
