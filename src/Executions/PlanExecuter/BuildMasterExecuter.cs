/*
 * Runs an OtterScript plan for the execution engine and serves as its host. The plan is wrapped in
 * an anonymous block and run by a lazily created ExecuterThread, and this class supplies the
 * engine with log scopes, variable evaluation contexts and templates compiled from raft modules.
 * Each action statement becomes an operation instance that runs against a BuildMaster context.
 * Servers resolved during the run are cached in a dictionary shared by concurrent callers and
 * guarded by a lock. A top-level execution deletes per-server temp directories, disposes agents
 * and completes the root log when it ends; a nested one, created with a parent log scope, leaves
 * all of that to its parent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Gibraltar.Agent;
using Gibraltar.Agent.Metrics;
using Privobex.Agents;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Rafts;
using Privobex.Diagnostics;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Mapping;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    /// <summary>
    /// Abstract host: derived classes supply the release, build, environment and execution
    /// identity, external context lookup and global variable lookup that operations and the engine
    /// read.
    /// </summary>
    internal abstract class BuildMasterExecuter : IExecutionHostEnvironment, IHasNamespacedTemplates
    {
        /// <summary>
        /// The three members are lazy so that the abstract ExecutionId and the executer are first
        /// read after the derived constructor has run, not during this base constructor.
        /// </summary>
        private readonly Lazy<ExecuterThread> executerLazy;
        private readonly Lazy<BuildMasterExecutionContext> defaultContextLazy;
        private readonly Lazy<ScopedExecutionLog> rootExecutionLogLazy;

        /// <summary>
        /// Cache of resolved servers keyed by name, filled by GetServerAsync; the dictionary itself
        /// is the lock object for every access except the final disposal loop.
        /// </summary>
        internal Dictionary<string, ServerInfo> servers = new Dictionary<string, ServerInfo>();
        internal readonly object logLock = new object();

        protected BuildMasterExecuter(ScopedStatementBlock plan, ActiveNamedScope rootLogScope = null, BuildMasterExecutionContext rootContext = null)
        {
            // A parent log scope marks this executer as nested inside another run; that flag
            // switches off extension checks, cleanup and log completion in ExecuteAsync.
            this.Nested = rootLogScope != null;

            this.defaultContextLazy = new Lazy<BuildMasterExecutionContext>(() =>
            {
                // With no root context supplied, a fresh context is bound to this executer.
                return rootContext ?? new BuildMasterExecutionContext(this);
            });

            this.executerLazy = new Lazy<ExecuterThread>(
                () => new ExecuterThread(new AnonymousBlockStatement(plan), this, rootLogScope)
            );

            // A nested executer writes into its parent's log, so the parent scope must be a
            // ScopedLogger or the first access throws an InvalidCastException.
            this.rootExecutionLogLazy = new Lazy<ScopedExecutionLog>(() => !this.Nested ? ScopedExecutionLog.Create(this.ExecutionId) : ((ScopedLogger)rootLogScope).Scope);
        }

        public ExecuterThread Executer => this.executerLazy.Value;
        public abstract int? ApplicationId { get; }
        public abstract int? ApplicationGroupId { get; }
        public abstract string ApplicationName { get; }
        public abstract int? ReleaseId { get; }
        public abstract string ReleaseNumber { get; }
        public abstract string ReleaseName { get; }
        public abstract int? BuildId { get; }
        public abstract string BuildNumber { get; }
        public abstract int? EnvironmentId { get; }
        public abstract string EnvironmentName { get; }
        public abstract int ExecutionId { get; }
        public abstract int? PromotionId { get; }
        public abstract RaftItemId PipelineId { get; }
        public abstract string PipelineStageName { get; }
        protected bool Nested { get; }
        internal ScopedExecutionLog RootExecutionLog => this.rootExecutionLogLazy.Value;

        public abstract Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext);
        public abstract Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context);

        public void Cancel()
        {
            this.Executer.Cancel();
        }

        public ExecuterThreadStatus GetStatus()
        {
            return this.Executer.GetDetailedStatus();
        }
        public async Task<ExecutionStatus> ExecuteAsync()
        {
            // Warns once per extension in this set that is missing or failed to load; the run
            // still proceeds.
            string[] extensionsToCheck = { "PrivobexCore", "Windows", "Linux" };
            if (!this.Nested)
            {
                foreach (var extensionName in extensionsToCheck)
                {
                    // Names match case-insensitively, and an extension with no load result counts
                    // as not loaded.
                    if (!ExtensionsManager.GetExtensions().Any(e => string.Equals(e.Name, extensionName, StringComparison.OrdinalIgnoreCase) && (e.LoadResult?.Loaded ?? false)))
                    {
                        Executer.RootLogScope.Log(LogLevel.Warning, $"The {extensionName} extension was not loaded by the BuildMater service when it started, which means that most functionality (Operations, Functions) will result in errors. Restarting the service will resolve this, but if it continues, check the logs for extension load failures.");
                    }
                }
            }

            ExecutionStatus status = default;
            Exception ex;
            try
            {
                // The inner handler turns failures into an Error status; the outer one only
                // catches what the inner rethrows (unexpected exceptions in a nested run), so
                // cleanup below still runs before the exception propagates.
                try
                {
                    status = await this.Executer.ExecuteAsync();
                }
                catch (Exception exception)
                {
                    // An ExecutionFailureException has already been logged by whoever threw it, so
                    // it becomes an Error status silently.
                    if (!(exception is ExecutionFailureException))
                    {
                        if (this.Nested)
                        {
                            throw;
                        }
                        else
                        {
                            Logger.Log(MessageLevel.Error, "Unhandled exception in executer.", "DeploymentPlanExecuter", exception.ToString());
                        }
                    }

                    status = ExecutionStatus.Error;
                }

                ex = null;
            }
            catch (Exception e)
            {
                ex = e;
            }

            // Cleanup must finish before the root log is completed so the Cleanup scope's messages
            // land in the log.
            if (!this.Nested)
            {
                await this.ExecutionCompleteAsync();
                await this.rootExecutionLogLazy.Value.CompleteAllAsync();
            }

            if (ex != null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }

            return status;
        }

        /// <summary>
        /// Returns null when the server is unknown or inactive, and in that case skips the wait for
        /// the server scan.
        /// </summary>
        public async ValueTask<ServerInfo> GetServerAsync(string serverName, CancellationToken cancellationToken, ILogSink log)
        {
            var server = await GetServerInfoAsync();
            if (server != null)
                await ServerCheckerRunner.WaitForServerToBeScannedAsync(server.ServerId, cancellationToken, log, server.ServerName);

            return server;

            async ValueTask<ServerInfo> GetServerInfoAsync()
            {
                ServerInfo serverInfo;

                // The lock is not held across the awaits below, so two callers for the same name
                // can both build a ServerInfo; the second check further down settles which one is
                // kept.
                lock (this.servers)
                {
                    if (this.servers.TryGetValue(serverName, out serverInfo))
                        return serverInfo;
                }

                var serverEntity = await new Context(false).Servers_GetServerByNameAsync(serverName);
                if (serverEntity == null)
                {
                    log?.LogError("Server " + serverName + " not found.");
                    return null;
                }

                if (!serverEntity.Active_Indicator)
                {
                    log?.LogError("Cannot use server " + serverEntity.Server_Name + " because it is marked as inactive.");
                    return null;
                }

                serverInfo = ServerInfo.GetServerInfo(serverEntity);

                // Prepares the execution base directory for this application and execution on the
                // agent; any failure is ignored so the server can still be returned.
                var fileOperationsExecuter = serverInfo.Agent.GetService<IFileOperationsExecuter>();
                try
                {
                    await fileOperationsExecuter.CreateDirectoryAsync(fileOperationsExecuter.GetExecutionBaseDirectory(
                        new SimpleBuildMasterContext(
                            applicationId: this.ApplicationId,
                            executionId: this.ExecutionId)));
                }
                catch
                {
                }

                // If another caller cached this name while this one was awaiting, this call's
                // agent is disposed and the cached entry is returned, keeping a single agent per
                // name.
                lock (this.servers)
                {
                    if (this.servers.TryGetValue(serverName, out var otherServerInfo))
                    {
                        serverInfo?.Agent?.Dispose();
                        return otherServerInfo;
                    }
                    else
                    {
                        this.servers.Add(serverInfo.ServerName, serverInfo);
                    }
                }

                return serverInfo;
            }
        }

        /// <summary>
        /// Deletes each cached server's execution temp directory in parallel, each under its own
        /// child log scope of Cleanup; if any deletion fails, WhenAll throws after all have
        /// finished.
        /// </summary>
        protected async Task CleanTempDirectories()
        {
            var logger = ((ScopedLogger)this.Executer.RootLogScope).Scope.CreateChildScope("Cleanup");
            using (logger)
            {
                logger.LogDebug("Cleaning up...");
                ServerInfo[] servers;
                // A snapshot is taken under the lock so the parallel tasks do not enumerate the
                // dictionary while GetServerAsync might add to it.
                lock (this.servers)
                {
                    servers = this.servers.Values.ToArray();
                }
                var tasks = new Task[servers.Length];
                for (int i = 0; i < servers.Length; i++)
                {
                    var server = servers[i];
                    tasks[i] = Task.Run(async () =>
                    {
                        using (var serverLogger = logger.CreateChildScope(server.ServerName))
                        {
                            await server.DeleteExecutionTempDirectoryAsync(this.ExecutionId, serverLogger);
                        }
                    });
                }

                await Task.WhenAll(tasks);
                logger.LogDebug("Cleanup complete.");
            }
        }

        /// <summary>
        /// Resolves the operation type from the action's namespace and name, sets its properties
        /// from the statement, runs it in a child log scope and maps the outcome to a status; the
        /// metric is written on every path.
        /// </summary>
        public virtual async Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context)
        {
            var metric = new OtterScriptOperationEventMetric(actionStatement.ActionName.FullName, false);
            try
            {
                var bmContext = ((BuildMasterExecutionContext)context.ExternalContext).WithExecuterContext(context);

                var operationType = ExtensionsManager.TryGetOperation(actionStatement.ActionName.Namespace, actionStatement.ActionName.Name);
                if (operationType == null)
                {
                    context.LogScope.Log(LogLevel.Error, $"Unable to resolve operation \"{actionStatement.ActionName}\". A BuildMaster extension may be missing.");
                    // An unresolvable operation is a Fault without running anything.
                    return ExecutionStatus.Fault;
                }

                var operation = (Operation)Activator.CreateInstance(operationType);
                await ScriptPropertyMapper.SetPropertiesAsync(operation, actionStatement, bmContext, context);

                // Tracks the worst message level the operation logs: a warning then an error
                // yields Error, and once Error is reached later warnings cannot lower it because
                // of the less-than-Error check.
                ExecutionStatus loggedStatus = ExecutionStatus.Normal;

                var logScopeName = Operation.GetLogScopeName(operationType, actionStatement);
                // The pushed scope's logger is referenced here and released in the finally block,
                // so it stays alive exactly for the operation's run.
                var subLogScope = context.LogScope.Current.Push(logScopeName);
                var scopedLogger = new ScopedLogger(this, subLogScope, context.LogScope);
                scopedLogger.AddReference();
                bmContext.CurrentLogScope = scopedLogger;

                operation.MessageLogged += (s, e) =>
                {
                    if (e.Level >= Privobex.Diagnostics.MessageLevel.Warning && loggedStatus < ExecutionStatus.Error)
                    {
                        if (e.Level == Privobex.Diagnostics.MessageLevel.Error)
                            loggedStatus = ExecutionStatus.Error;
                        else if (e.Level == Privobex.Diagnostics.MessageLevel.Warning)
                            loggedStatus = ExecutionStatus.Warning;
                    }

                    scopedLogger.Log(e.Level, e.Message);
                };

                bool serviceRequested = false;

                try
                {
                    // An operation that is not an IExecutingOperation throws here, and the general
                    // catch below reports it as an unhandled exception with Error status.
                    var exOp = operation as IExecutingOperation;
                    if (exOp == null)
                        throw new InvalidOperationException();

                    // The engine polls this for progress; an operation reporting none yields an
                    // empty StatementProgress.
                    context.SetReportProgressDelegate(() => (operation.GetProgress()?.StatementProgress ?? new StatementProgress()));

                    // Hooks the agent's service requests so the agent type in use is logged once
                    // per operation; it is unhooked in the finally block.
                    if (bmContext.Agent != null)
                        bmContext.Agent.ServiceRequested += CheckAgentType;

                    // Outputs are read only after the context commit, and none of the three steps
                    // runs if execution throws.
                    await exOp.ExecuteAsync(bmContext);
                    await bmContext.CommitAfterOperationAsync();
                    ScriptPropertyMapper.ReadOutputs(operation, actionStatement.OutArguments, context);

                    // With no exception, the result is Normal, Warning or Error according to the
                    // messages the operation logged.
                    return loggedStatus;
                }
                catch (AgentRequiredException e)
                {
                    // A missing agent is a Fault, while an impersonation failure below is an
                    // Error.
                    operation.LogError(e.Message);
                    return ExecutionStatus.Fault;
                }
                catch (AgentImpersonationException e)
                {
                    operation.LogError(e.Message);
                    return ExecutionStatus.Error;
                }
                catch (ExecutionFailureException e)
                {
                    if (!string.IsNullOrEmpty(e.Message))
                        operation.LogError(e.Message);

                    // The message is logged once here and a message-less ExecutionFailureException
                    // is rethrown, which ExecuteAsync turns into an Error status without logging
                    // again.
                    throw new ExecutionFailureException();
                }
                catch (Exception e)
                {
                    // Cancellation and timeouts become a Fault rather than an Error and are not
                    // recorded on the metric.
                    if (e is OperationCanceledException)
                    {
                        operation.LogError("Operation canceled or timeout expired.");
                        return ExecutionStatus.Fault;
                    }

                    // An exception carrying a remote message logs only that message instead of the
                    // full local exception text.
                    if (e.Data.Contains("RemoteMessage"))
                    {
                        operation.LogError("Unhandled exception: " + e.Data["RemoteMessage"]?.ToString());
                    }
                    else
                    {
                        operation.LogError("Unhandled exception: " + e.ToString());
                    }

                    metric.Error = e;
                    return ExecutionStatus.Error;
                }
                finally
                {
                    if (bmContext.Agent != null)
                        bmContext.Agent.ServiceRequested -= CheckAgentType;

                    // Clearing the context's log scope before the release stops later messages
                    // from going to a released logger.
                    bmContext.CurrentLogScope = null;
                    scopedLogger.Release();
                }
                void CheckAgentType(object s, ServiceRequestedEventArgs e)
                {
                    // Only the first service request per operation is logged; later requests
                    // return at once.
                    if (serviceRequested)
                        return;

                    serviceRequested = true;
                    scopedLogger.LogDebug($"Using {bmContext.Agent.GetType().Name} agent on {bmContext.ServerName}");
                }
            }
            finally
            {
                // Also reached on the early Fault return and when property mapping throws, so
                // every action produces a metric event.
                EventMetric.Write(metric);
            }
        }

        /// <summary>
        /// Cleanup failures are swallowed; agents are disposed afterwards regardless, each in its
        /// own try so one failing disposal does not skip the rest.
        /// </summary>
        protected virtual async Task ExecutionCompleteAsync()
        {
            try
            {
                await this.CleanTempDirectories();
            }
            catch
            {
            }
            finally
            {
                foreach (var server in this.servers.Values)
                {
                    try
                    {
                        server.Agent?.Dispose();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Every log scope the engine creates is a ScopedLogger bound to this executer, which is
        /// what the casts to ScopedLogger elsewhere depend on.
        /// </summary>
        ActiveNamedScope IExecutionHostEnvironment.CreateLogScope(ScopeIdentifier current, ActiveNamedScope parent)
        {
            return new ScopedLogger(this, current, parent);
        }
        /// <summary>
        /// The engine's external context must be a BuildMasterExecutionContext; it is bound to the
        /// current executer context before variables are evaluated.
        /// </summary>
        IVariableEvaluationContext IExecutionHostEnvironment.GetVariableEvaluationContext(IExecuterContext context)
        {
            return new ExecutionVariableEvaluationContext(((BuildMasterExecutionContext)context.ExternalContext).WithExecuterContext(context));
        }

        object IExecutionHostEnvironment.DefaultExternalContext => defaultContextLazy.Value;
        /// <summary>
        /// Parses the text as a processed string, so variables and functions inside it are
        /// evaluated against the same context the variable evaluation context above uses.
        /// </summary>
        public Task<RuntimeValue> EvaluateExpressionAsync(string expression, IExecuterContext context)
        {
            var text = ProcessedString.Parse(expression);
            var evalContext = new ExecutionVariableEvaluationContext(((BuildMasterExecutionContext)context.ExternalContext).WithExecuterContext(context));
            return text.EvaluateValueAsync(evalContext).AsTask();
        }

        /// <summary>
        /// Loads the module named by the full qualified name from the raft for this application,
        /// compiles it and returns the template matching the short name; a missing module, compile
        /// errors or a missing template all throw an ExecutionFailureException instead of returning
        /// null.
        /// </summary>
        async Task<NamedTemplate> IHasNamespacedTemplates.TryGetGlobalTemplateAsync(QualifiedName templateName, IExecuterContext context)
        {
            var result = await RaftItems.GetItemAsync(RaftItemType.Module, this.ApplicationId, templateName.FullName, null).ConfigureAwait(false);
            if (!result.Exists)
                throw new ExecutionFailureException($"Module \"{templateName}\" not found in raft: {result.Error}");

            using (var stream = result.Item.OpenRead())
            {
                var output = Compiler.Compile(stream);
                // Only diagnostics at Error level or above go into the message, one per line.
                if (output.Script == null)
                    throw new ExecutionFailureException(true, $"Error processing module \"{templateName}\": " + string.Join(Environment.NewLine, output.Errors.Where(e => e.Level >= ScriptErrorLevel.Error)));

                return output.Script.Templates.GetValueOrDefault(templateName.Name) ?? throw new ExecutionFailureException($"Module \"{templateName}\" not found in OtterScript file!");
            }
        }

        /// <summary>
        /// A plain template name is wrapped in a QualifiedName and handed to the namespaced lookup
        /// above.
        /// </summary>
        Task<NamedTemplate> IExecutionHostEnvironment.TryGetGlobalTemplateAsync(string templateName, IExecuterContext context)
        {
            return ((IHasNamespacedTemplates)this).TryGetGlobalTemplateAsync(new QualifiedName(templateName), context);
        }

        /// <summary>
        /// One event per operation run; the stopwatch starts when the metric is constructed, so
        /// Duration is the time elapsed up to the moment the metric is written.
        /// </summary>
        [EventMetric("Privobex", "Plans", "Operation")]
        private protected sealed class OtterScriptOperationEventMetric
        {
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public OtterScriptOperationEventMetric(string name, bool legacyAction)
            {
                this.Name = name;
                this.LegacyAction = legacyAction;
            }

            [EventMetricValue("StartTime", SummaryFunction.Count, null, Caption = "Start Time")]
            public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;

            [EventMetricValue("Name", SummaryFunction.Count, null)]
            public string Name { get; }

            /// <summary>
            /// Derived rather than stored: a start plus 1500 ms of elapsed time gives an end 1500
            /// ms after the start.
            /// </summary>
            [EventMetricValue("EndTime", SummaryFunction.Count, null, Caption = "End Time")]
            public DateTimeOffset EndTime => this.StartTime + this.Duration;

            [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
            public TimeSpan Duration => this.stopwatch.Elapsed;

            [EventMetricValue("Error", SummaryFunction.Count, null)]
            public Exception Error { get; set; }

            [EventMetricValue("LegacyAction", SummaryFunction.Count, null, Caption = "Legacy Action")]
            public bool LegacyAction { get; }
        }
    }
}
