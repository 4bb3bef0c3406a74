// Stand-in for the outside script engine's executer (Privobex.ExecutionEngine.Executer): walks a statement tree through a host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Executer
{
    public enum LogLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }

    /// <summary>Ordered from best to worst.</summary>
    public enum ExecutionStatus
    {
        Normal,
        Warning,
        Error,
        Fault
    }

    /// <summary>A failure the script reports; its message (when any) is logged to the current scope.</summary>
    public class ExecutionFailureException : Exception
    {
        public ExecutionFailureException() : this(false, null)
        {
        }
        public ExecutionFailureException(string message) : this(false, message)
        {
        }
        public ExecutionFailureException(bool fault, string message) : base(message ?? string.Empty)
        {
            this.Fault = fault;
        }

        /// <summary>When true the statement ends as Fault rather than Error.</summary>
        public bool Fault { get; }
    }

    public sealed class StatementProgress
    {
        public StatementProgress(int? percent = null, string message = null)
        {
            this.Percent = percent;
            this.Message = message;
        }

        public int? Percent { get; }
        public string Message { get; }
    }

    public struct ActionExecutionResult
    {
        public ActionExecutionResult(ExecutionStatus status) => this.Status = status;
        public ExecutionStatus Status { get; }
        public static implicit operator ActionExecutionResult(ExecutionStatus status) => new ActionExecutionResult(status);
    }

    /// <summary>The path of names from the root log scope to a nested one.</summary>
    public sealed class ScopeIdentifier
    {
        public static readonly ScopeIdentifier Root = new ScopeIdentifier(new string[0]);
        private readonly string[] names;

        private ScopeIdentifier(string[] names) => this.names = names;

        public string Name => this.names.LastOrDefault() ?? string.Empty;
        public ScopeIdentifier Push(string name) => new ScopeIdentifier(this.names.Concat(new[] { name ?? string.Empty }).ToArray());
        public override string ToString() => string.Join("/", this.names);
    }

    /// <summary>A log scope the host creates; the engine writes log statements to it.</summary>
    public abstract class ActiveNamedScope
    {
        protected ActiveNamedScope(ScopeIdentifier current, ActiveNamedScope parent)
        {
            this.Current = current ?? ScopeIdentifier.Root;
            this.Parent = parent;
        }

        public ScopeIdentifier Current { get; }
        public ActiveNamedScope Parent { get; }
        public abstract void Log(LogLevel level, string message);
    }

    public interface IExecuterContext
    {
        object ExternalContext { get; }
        CancellationToken CancellationToken { get; }
        ActiveNamedScope LogScope { get; }
        void SetReportProgressDelegate(Func<StatementProgress> progress);
        /// <summary>The variables visible here, the nearest scope first.</summary>
        IEnumerable<IRuntimeVariable> GetExecutionVariables();
        /// <summary>Sets the variable in the nearest scope that defines it, or in the current scope.</summary>
        void SetVariable(RuntimeVariableName name, RuntimeValue value);
        Task<RuntimeValue> EvaluateExpressionAsync(string expression);
    }

    public interface IExecutionHostEnvironment
    {
        object DefaultExternalContext { get; }
        ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope parent);
        IVariableEvaluationContext GetVariableEvaluationContext(IExecuterContext context);
        Task<NamedTemplate> TryGetGlobalTemplateAsync(string templateName, IExecuterContext context);
        Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext);
        Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context);
        Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context);
        Task<RuntimeValue> EvaluateExpressionAsync(string expression, IExecuterContext context);
    }

    public interface IHasNamespacedTemplates
    {
        Task<NamedTemplate> TryGetGlobalTemplateAsync(QualifiedName templateName, IExecuterContext context);
    }

    public sealed class ExecuterThreadStatus
    {
        public Statement CurrentStatement { get; set; }
        public int? PercentComplete { get; set; }
        public IEnumerable<ExecuterThreadStatus> BackgroundThreads { get; set; } = Enumerable.Empty<ExecuterThreadStatus>();
        public StatementProgress CurrentStatementProgress { get; set; }
        public string AsyncTitle { get; set; }
    }

    /// <summary>
    /// Runs a statement tree: log statements go to the current log scope, variables are assigned in block scopes,
    /// contexts are set and iterated through the host, action statements are handed to the host. A statement ending
    /// in Error or Fault stops its block; the worst status is returned.
    /// </summary>
    public sealed class ExecuterThread
    {
        private readonly AnonymousBlockStatement block;
        private readonly IExecutionHostEnvironment host;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private volatile Statement currentStatement;
        private volatile Func<StatementProgress> progress;
        private int completedTopLevel;
        private int started;

        public ExecuterThread(AnonymousBlockStatement block, IExecutionHostEnvironment host, ActiveNamedScope rootLogScope)
        {
            this.block = block ?? throw new ArgumentNullException(nameof(block));
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            this.RootLogScope = rootLogScope ?? host.CreateLogScope(ScopeIdentifier.Root, null);
        }

        public ActiveNamedScope RootLogScope { get; }

        public void Cancel() => this.cancellation.Cancel();

        public ExecuterThreadStatus GetDetailedStatus()
        {
            int total = this.block.Body.Statements.Count;
            return new ExecuterThreadStatus
            {
                CurrentStatement = this.currentStatement,
                PercentComplete = total == 0 ? (int?)null : Math.Min(100, this.completedTopLevel * 100 / total),
                CurrentStatementProgress = this.progress?.Invoke()
            };
        }

        public async Task<ExecutionStatus> ExecuteAsync()
        {
            if (Interlocked.Exchange(ref this.started, 1) != 0)
                throw new InvalidOperationException("The executer thread has already run.");

            var root = new Context(this, null, this.host.DefaultExternalContext, this.RootLogScope);
            try
            {
                return await this.ExecuteBlockAsync(this.block.Body, root, true).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (this.cancellation.IsCancellationRequested)
            {
                this.RootLogScope.Log(LogLevel.Error, "Execution was canceled.");
                return ExecutionStatus.Error;
            }
            finally
            {
                this.currentStatement = null;
                this.progress = null;
            }
        }

        private async Task<ExecutionStatus> ExecuteBlockAsync(ScopedStatementBlock body, Context parent, bool topLevel = false)
        {
            var context = new Context(this, parent, parent.ExternalContext, parent.LogScope);
            var worst = ExecutionStatus.Normal;
            foreach (var statement in body.Statements)
            {
                this.cancellation.Token.ThrowIfCancellationRequested();
                var status = await this.ExecuteStatementAsync(statement, context).ConfigureAwait(false);
                if (topLevel)
                    Interlocked.Increment(ref this.completedTopLevel);
                if (status > worst)
                    worst = status;
                if (status >= ExecutionStatus.Error)
                    break;
            }
            return worst;
        }

        private async Task<ExecutionStatus> ExecuteStatementAsync(Statement statement, Context context)
        {
            this.currentStatement = statement;
            try
            {
                switch (statement)
                {
                    case AnonymousBlockStatement s:
                        return await this.ExecuteBlockAsync(s.Body, context).ConfigureAwait(false);
                    case LogStatement s:
                        context.LogScope.Log(s.Level, (await context.EvaluateExpressionAsync(s.Text).ConfigureAwait(false)).AsString());
                        return s.Level == LogLevel.Error ? ExecutionStatus.Error : s.Level == LogLevel.Warning ? ExecutionStatus.Warning : ExecutionStatus.Normal;
                    case AssignVariableStatement s:
                        context.SetVariable(s.Target, await context.EvaluateExpressionAsync(s.VariableValue).ConfigureAwait(false));
                        return ExecutionStatus.Normal;
                    case ActionStatement s:
                        try
                        {
                            return (await this.host.ExecuteActionAsync(s, context).ConfigureAwait(false)).Status;
                        }
                        finally
                        {
                            this.progress = null;
                        }
                    case SetContextStatement s:
                        var value = (await context.EvaluateExpressionAsync(s.ContextValue).ConfigureAwait(false)).AsString();
                        return await this.ExecuteInContextAsync(s.ContextType, value, s.Body, context).ConfigureAwait(false);
                    case ContextIterationStatement s:
                        var worst = ExecutionStatus.Normal;
                        foreach (var item in (await context.EvaluateExpressionAsync(s.Source).ConfigureAwait(false)).AsEnumerable())
                        {
                            var status = await this.ExecuteInContextAsync(s.ContextType, item.AsString(), s.Body, context).ConfigureAwait(false);
                            if (status > worst)
                                worst = status;
                            if (status >= ExecutionStatus.Error)
                                break;
                        }
                        return worst;
                    default:
                        throw new ExecutionFailureException(true, $"{statement.GetType().Name} is not supported by this script engine.");
                }
            }
            catch (ExecutionFailureException ex)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                    context.LogScope.Log(LogLevel.Error, ex.Message);
                return ex.Fault ? ExecutionStatus.Fault : ExecutionStatus.Error;
            }
            catch (VariableEvaluationException ex)
            {
                context.LogScope.Log(LogLevel.Error, ex.Message);
                return ExecutionStatus.Error;
            }
        }

        private async Task<ExecutionStatus> ExecuteInContextAsync(string contextType, string contextValue, ScopedStatementBlock body, Context context)
        {
            var external = await this.host.GetExternalContextAsync(contextType, contextValue, context).ConfigureAwait(false);
            return await this.ExecuteBlockAsync(body, new Context(this, context, external, context.LogScope)).ConfigureAwait(false);
        }

        private sealed class Context : IExecuterContext
        {
            private readonly ExecuterThread thread;
            private readonly Context parent;
            private readonly Dictionary<RuntimeVariableName, RuntimeValue> variables = new Dictionary<RuntimeVariableName, RuntimeValue>();

            public Context(ExecuterThread thread, Context parent, object externalContext, ActiveNamedScope logScope)
            {
                this.thread = thread;
                this.parent = parent;
                this.ExternalContext = externalContext;
                this.LogScope = logScope;
            }

            public object ExternalContext { get; }
            public CancellationToken CancellationToken => this.thread.cancellation.Token;
            public ActiveNamedScope LogScope { get; }

            public void SetReportProgressDelegate(Func<StatementProgress> progress) => this.thread.progress = progress;

            public IEnumerable<IRuntimeVariable> GetExecutionVariables()
            {
                var seen = new HashSet<RuntimeVariableName>();
                for (var c = this; c != null; c = c.parent)
                {
                    List<KeyValuePair<RuntimeVariableName, RuntimeValue>> pairs;
                    lock (c.variables)
                        pairs = c.variables.ToList();

                    foreach (var pair in pairs)
                    {
                        if (seen.Add(pair.Key))
                            yield return new Variable(pair.Key, pair.Value);
                    }
                }
            }

            public void SetVariable(RuntimeVariableName name, RuntimeValue value)
            {
                for (var c = this; c != null; c = c.parent)
                {
                    lock (c.variables)
                    {
                        if (c.variables.ContainsKey(name))
                        {
                            c.variables[name] = value;
                            return;
                        }
                    }
                }
                lock (this.variables)
                    this.variables[name] = value;
            }

            public Task<RuntimeValue> EvaluateExpressionAsync(string expression) => this.thread.host.EvaluateExpressionAsync(expression ?? string.Empty, this);
        }

        private sealed class Variable : IRuntimeVariable
        {
            private readonly RuntimeValue value;

            public Variable(RuntimeVariableName name, RuntimeValue value)
            {
                this.Name = name;
                this.value = value;
            }

            public RuntimeVariableName Name { get; }
            public RuntimeValue GetValue() => this.value;
        }
    }
}
