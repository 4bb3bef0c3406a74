/*
 * Turns a queued execution record into a runnable ActiveExecution, choosing the subclass by the
 * record's execution mode code. CreateAsync loads the mode-specific row, then loads or compiles
 * whatever plan it needs and wraps it in a server or role context. Any problem found in the
 * configuration becomes a CompletedExecution that only logs its messages and closes the execution.
 * A missing mode-specific row throws instead. Every call to CreateAsync times itself through
 * InitializationEventMetric, whatever the outcome. GetOperationStatus turns a live executer
 * thread's status into display text by dispatching on the current statement's type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gibraltar.Agent;
using Gibraltar.Agent.Metrics;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal abstract partial class ActiveExecution : IDisposable
    {
        /// <summary>
        /// One RaftItemSource is shared by every execution. Each caller takes it through Acquire in
        /// a using block and reads Value only while that handle is alive.
        /// </summary>
        private static readonly LazyCached<RaftItemSource> raftItemSource = new LazyCached<RaftItemSource>(() => new RaftItemSource(true));

        /// <summary>
        /// Raised through OnMessageLogged so that subclasses can pass log output to subscribers.
        /// </summary>
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public abstract string Description { get; }

        public abstract ActiveExecutionStatus GetStatus();
        public abstract void Cancel();
        public abstract Task ExecuteAsync();

        /// <summary>
        /// Loupe event metric for a single CreateAsync call. It is built at the start of the call
        /// and written in that call's finally block.
        /// </summary>
        [EventMetric("Privobex", "Executions", "Initialization")]
        private protected sealed class InitializationEventMetric
        {
            /// <summary>
            /// Execution mode code. Name turns it into a display name only when the metric is read.
            /// </summary>
            private readonly string code;
            /// <summary>
            /// Starts when the metric is built, so Duration covers everything up to the moment the
            /// metric is written.
            /// </summary>
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            /// <summary>
            /// Runs only between StartCompilation and EndCompilation. Only the build path calls
            /// them, so other modes report a zero compile duration.
            /// </summary>
            private readonly Stopwatch compileStopwatch = new Stopwatch();

            public InitializationEventMetric(string code) => this.code = code;
            [EventMetricValue("StartTime", SummaryFunction.Count, null, Caption = "Start Time")]
            public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;
            [EventMetricValue("Name", SummaryFunction.Count, null)]
            public string Name => ExecutionMode.GetName(this.code);
            [EventMetricValue("EndTime", SummaryFunction.Count, null, Caption = "End Time")]
            public DateTimeOffset EndTime => this.StartTime + this.Duration;
            [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
            public TimeSpan Duration => this.stopwatch.Elapsed;
            [EventMetricValue("CompileDuration", SummaryFunction.Average, "ms", Caption = "Compile Duration")]
            public TimeSpan CompileDuration => this.compileStopwatch.Elapsed;

            /// <summary>
            /// Calls must be paired around the compile. A second pair adds its time to the first,
            /// because Stopwatch.Start resumes rather than resets.
            /// </summary>
            public void StartCompilation() => this.compileStopwatch.Start();
            public void EndCompilation() => this.compileStopwatch.Stop();
        }

        private sealed partial class CompletedExecution : ActiveExecution
        {
            private readonly int executionId;
            private readonly List<IMessage> messages;
            private readonly string statusCode;

            public CompletedExecution(int executionId, string statusCode, IEnumerable<IMessage> messages)
            {
                this.executionId = executionId;
                this.statusCode = statusCode;
                // Copied into a list here so that a lazy sequence is read once, at construction,
                // and not again when ExecuteAsync runs later.
                this.messages = messages.ToList();
            }

            public override string Description
            {
                get { return string.Format("Execution ({0})", this.executionId); }
            }

            /// <summary>
            /// Does nothing, because ExecuteAsync has no long-running work that could be stopped.
            /// </summary>
            public override void Cancel()
            {
            }

            /// <summary>
            /// Opens a log scope for the execution with an empty byte array and no parent. The
            /// stored messages are written into that scope.
            /// </summary>
            public override async Task ExecuteAsync()
            {
                using (var db = new DB.Context())
                {
                    try
                    {
                        var logId = (await db.Executions_CreateLogScopeAsync(this.executionId, new byte[0], null, DateTime.UtcNow)).Value;
                        BatchLogger.WriteLogMessages(db, this.executionId, logId, this.messages);
                    }
                    finally
                    {
                        await db.Executions_CompleteExecutionAsync(this.executionId, this.statusCode);
                    }
                }
            }
            /// <summary>
            /// No statement is running, so both status fields are null.
            /// </summary>
            public override ActiveExecutionStatus GetStatus() => new ActiveExecutionStatus(null, null);
        }

        /// <summary>
        /// Standard dispose pattern. Subclasses release their resources by overriding
        /// Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
        /// <summary>
        /// Factory for every execution mode. Throws ArgumentNullException for a null record and
        /// NotSupportedException for an unknown mode. Throws InvalidOperationException when the
        /// mode-specific row is missing. Configuration problems are returned as a
        /// CompletedExecution through FailedExecution.
        /// </summary>
        public static async Task<ActiveExecution> CreateAsync(Executions_Extended exec)
        {
            if (exec == null)
                throw new ArgumentNullException(nameof(exec));

            // Created before any work so that its stopwatch covers the whole call, including
            // lookups that fail.
            var initMetric = new InitializationEventMetric(exec.ExecutionMode_Code);

            try
            {
                // Build path: load the stage target execution, then check in turn for
                // cancellation, the pipeline name, the pipeline itself and the stage, returning a
                // failed execution at the first problem.
                if (exec.ExecutionMode_Code == ExecutionMode.Build)
                {
                    using var context = new DB.Context(forLongRunning: false);
                    var buildExec = await context.Builds_GetPipelineStageTargetExecutionAsync(exec.Execution_Id).ConfigureAwait(false);

                    if (buildExec == null)
                        throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding build execution.");
                    else if (buildExec.CanceledOn_Date != null)
                        return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) was canceled before the execution started.");

                    var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, buildExec.Application_Id, buildExec.Pipeline_Name);
                    if (pipelineId == null)
                        return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) does not have a valid pipeline name.");

                    var pipelineResults = await Pipeline.LoadFromRaftAsync(pipelineId).ConfigureAwait(false);
                    var pipeline = pipelineResults.Pipeline;
                    if (pipeline == null)
                        return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) does not have a valid pipeline.");

                    // Stage names are matched ignoring case. The first stage with a matching name
                    // is used.
                    var stage = pipeline.Stages.FirstOrDefault(s => string.Equals(s.Name, buildExec.PipelineStage_Name, StringComparison.OrdinalIgnoreCase));
                    if (stage == null)
                        return FailedExecution(buildExec, $"Pipeline \"{pipeline.Name}\" for execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) does not have a pipeline stage \"{buildExec.PipelineStage_Name}\".");

                    // When the target execution names no plan, the build execution runs an empty
                    // statement block.
                    if (buildExec.Plan_Name == null)
                    {
                        return await BuildExecution.CreateAsync(buildExec, new ScopedStatementBlock());
                    }
                    else
                    {
                        // Selects the stage target either by its stored index or by matching
                        // environment and plan names; see ResolveTarget.
                        var target = ResolveTarget(stage, buildExec);
                        if (target == null)
                            return FailedExecution(buildExec, $"Could not find a target matching the execution of the \"{buildExec.Plan_Name}\" plan to the \"{buildExec.Environment_Name}\" environment in pipeline \"{pipeline.Name}\" stage \"{stage.Name}\", execution target index \"{buildExec.PipelineStageTarget_Index?.ToString() ?? "(null)"}\".");

                        using (var templates = raftItemSource.Acquire())
                        {
                            var sourceFile = await templates.Value.GetItemAsync(RaftItemType.OrchestrationPlan, buildExec.Application_Id, buildExec.Plan_Name).ConfigureAwait(false);
                            if (!sourceFile.Exists)
                                return FailedExecution(buildExec, $"Could not find \"{buildExec.Plan_Name}\" plan specified in pipeline \"{pipeline.Name}\" stage \"{stage.Name}\" for target environment \"{target.EnvironmentName}\".");

                            ScriptProcessorOutput script;
                            // The plan stream is open only during compilation. The compile
                            // stopwatch wraps just the Compile call, not the lookup of the plan
                            // item.
                            using (var stream = sourceFile.Item.OpenRead())
                            {
                                initMetric.StartCompilation();
                                script = Compiler.Compile(stream);
                                initMetric.EndCompilation();
                            }
                            // A null Script means compilation failed. Only errors at Warning level
                            // or higher are joined into the message, one per line.
                            if (script.Script == null)
                                return FailedExecution(buildExec, $"Error processing deployment plan \"{sourceFile.Name}\" specified in pipeline \"{pipeline.Name}\" stage \"{stage.Name}\" for target environment \"{target.EnvironmentName}\".{Environment.NewLine}Reason(s):{Environment.NewLine}" + string.Join(Environment.NewLine, script.Errors.Where(e => e.Level >= ScriptErrorLevel.Warning)));

                            ScopedStatementBlock executionScript;
                            // Role context: for each server role named by the target (matched
                            // ignoring case), find its servers in the execution's environment.
                            // Each role with servers gets an iteration over those servers that
                            // sets the role context around the compiled plan.
                            if (target.DefaultServerContext == DefaultTargetServerContext.Role)
                            {
                                var statements = new List<Statement>(target.ServerRoleNames.Count);
                                using (var db = new DB.Context())
                                {
                                    foreach (var role in db.ServerRoles_GetServerRoles().Where(r => target.ServerRoleNames.Contains(r.ServerRole_Name, StringComparer.OrdinalIgnoreCase)).Select(r => new { Id = r.ServerRole_Id, Name = r.ServerRole_Name }).ToList())
                                    {
                                        var serverNames = db.Servers_SearchServers(role.Id, buildExec.Environment_Id).Servers.Select(s => s.Server_Name).ToList();
                                        // Example: role "Web" with servers s1 and s2 gives the
                                        // source "@(s1,s2)" iterated as the "server" context, with
                                        // "role" set to "Web" inside. Roles with no servers add
                                        // nothing.
                                        if (serverNames.Count > 0)
                                            statements.Add(new ContextIterationStatement("server", $"@({string.Join(",", serverNames)})", new ScopedStatementBlock(new SetContextStatement("role", role.Name, script.Script))));
                                    }
                                }
                                // If no role produced a statement, the plan runs unwrapped rather
                                // than as an empty block.
                                if (statements.Count > 0)
                                    executionScript = new ScopedStatementBlock(statements);
                                else
                                    executionScript = script.Script;
                            }
                            else if (target.DefaultServerContext == DefaultTargetServerContext.Pool)
                            {
                                // Pool context requires exactly one role, because that single name
                                // is passed as the Role argument of Acquire-Server.
                                if (target.ServerRoleNames.Count != 1)
                                    return FailedExecution(buildExec, $"When using a Server Pool deployment target, there must be exactly one server role specified.");

                                // Runs Acquire-Server for the role, storing its ServerName output
                                // in the runtime scalar AcquiredServerName. The plan then runs
                                // with the server context set to $AcquiredServerName.
                                executionScript = new ScopedStatementBlock(
                                    new ActionStatement(
                                        "Acquire-Server",
                                        new Dictionary<string, string> { ["Role"] = target.ServerRoleNames[0] },
                                        null,
                                        new Dictionary<string, RuntimeVariableName> { ["ServerName"] = new RuntimeVariableName("AcquiredServerName", RuntimeValueType.Scalar) }
                                    ),
                                    new SetContextStatement("server", "$AcquiredServerName", script.Script)
                                );
                            }
                            else
                            {
                                // Server names come from the target's own list (Selected) or from
                                // the environment's servers (Environment). Any other context
                                // leaves the list empty. The 100 is only the starting capacity.
                                var serverNames = new List<string>(100);
                                if (target.DefaultServerContext == DefaultTargetServerContext.Selected)
                                    serverNames.AddRange(target.ServerNames);
                                else if (target.DefaultServerContext == DefaultTargetServerContext.Environment)
                                    serverNames.AddRange(DB.Environments_GetEnvironment(buildExec.Environment_Id).Servers.Select(s => s.Server_Name));

                                // With servers, the plan is iterated over them as "@(a,b,...)" in
                                // the server context. With none, it runs unwrapped.
                                if (serverNames.Count > 0)
                                    executionScript = new ScopedStatementBlock(new ContextIterationStatement("server", $"@({string.Join(",", serverNames)})", script.Script));
                                else
                                    executionScript = script.Script;
                            }

                            return await BuildExecution.CreateAsync(buildExec, executionScript);
                        }
                    }
                }
                else if (exec.ExecutionMode_Code == ExecutionMode.DatabaseChangeScript)
                {
                    // Change script executions need no compilation. A missing row throws rather
                    // than producing a failed execution.
                    var changeExec = DB.DatabaseChangeScripts_GetExecution(exec.Execution_Id);
                    if (changeExec == null)
                        throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding database change script execution.");

                    return new ChangeScriptExecution(changeExec);
                }
                else if (exec.ExecutionMode_Code == ExecutionMode.Manual)
                {
                    // Manual executions are created directly from their row. They also throw when
                    // the row is missing.
                    var manual = DB.Executions_GetManualExecution(exec.Execution_Id);
                    if (manual == null)
                        throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding manual execution.");
                    return new ManualExecution(manual);
                }
                else if (exec.ExecutionMode_Code == ExecutionMode.BuildTrigger)
                {
                    using var db = new DB.Context(forLongRunning: false);
                    var triggerExec = await db.Executions_GetBuildTriggerExecutionAsync(exec.Execution_Id);
                    if (triggerExec == null)
                        throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding build trigger execution.");

                    // Build trigger path: the plan is either compiled from the named plan item or
                    // built as a Create-Build action, then optionally wrapped in a server context
                    // for a repository monitor.
                    ScopedStatementBlock script;
                    if (string.IsNullOrWhiteSpace(triggerExec.Plan_Name))
                    {
                        // Without a plan name, a trigger with no application cannot build
                        // anything, so it fails with a message naming the monitor or hook.
                        if (triggerExec.Application_Id == null)
                            return FailedExecution(triggerExec, $"Plan name must be specified for globally-scoped \"{AH.CoalesceString(triggerExec.RepositoryMonitor_Name, triggerExec.Webhook_Name)}\" hook to execute.");

                        // Builds the default plan: one BuildMaster Create-Build action for the
                        // trigger's application, passing the release number filter or "all". It
                        // sets Wait to true and passes the trigger variables through
                        // %BuildTriggerVariables.
                        script = new ScopedStatementBlock(
                            new ActionStatement(
                                new QualifiedName("Create-Build", "BuildMaster"),
                                new Dictionary<string, string>
                                {
                                    ["Application"] = triggerExec.Application_Name,
                                    ["ReleaseNumber"] = AH.CoalesceString(triggerExec.ReleaseNumberFilter_Text, "all"),
                                    ["Wait"] = "true",
                                    ["Variables"] = "%BuildTriggerVariables"
                                }
                            )
                        );
                    }
                    else
                    {
                        using (var plans = raftItemSource.Acquire())
                        {
                            var sourceFile = await plans.Value.GetItemAsync(RaftItemType.OrchestrationPlan, triggerExec.Application_Id, triggerExec.Plan_Name).ConfigureAwait(false);
                            // The failure message names the repository monitor when there is one.
                            // Otherwise it names the webhook.
                            if (!sourceFile.Exists)
                            {
                                if (triggerExec.RepositoryMonitor_Name != null)
                                    return FailedExecution(triggerExec, $"Could not find \"{triggerExec.Plan_Name}\" plan specified in \"{triggerExec.RepositoryMonitor_Name}\" repository monitor.");

                                return FailedExecution(triggerExec, $"Could not find \"{triggerExec.Plan_Name}\" plan specified in \"{triggerExec.Webhook_Name}\" hook.");
                            }

                            ScriptProcessorOutput output;
                            using (var stream = sourceFile.Item.OpenRead())
                                output = Compiler.Compile(stream);

                            // Compile errors are reported the same way, naming the monitor or the
                            // hook. Only errors at Warning level or above are listed.
                            if (output.Script == null)
                            {
                                if (triggerExec.RepositoryMonitor_Name != null)
                                    return FailedExecution(triggerExec, $"Error processing plan \"{sourceFile.Name}\" specified in \"{triggerExec.RepositoryMonitor_Name}\" repository monitor.{Environment.NewLine}Reasons:{Environment.NewLine}" + string.Join(Environment.NewLine, output.Errors.Where(e => e.Level >= ScriptErrorLevel.Warning)));

                                return FailedExecution(triggerExec, $"Error processing plan \"{sourceFile.Name}\" specified in \"{triggerExec.Webhook_Name}\" hook.{Environment.NewLine}Reasons:{Environment.NewLine}" + string.Join(Environment.NewLine, output.Errors.Where(e => e.Level >= ScriptErrorLevel.Warning)));
                            }

                            script = output.Script;
                        }
                    }

                    // A trigger raised by a repository monitor runs on that monitor's ExecuteOn
                    // server when one is set. Otherwise the plan keeps no server context.
                    if (triggerExec.RepositoryMonitor_Id != null)
                    {
                        var monitors = await db.RepositoryMonitors_GetRepositoryMonitorAsync(triggerExec.RepositoryMonitor_Id);
                        // Only the first row returned for the monitor id is used. The
                        // null-conditional below covers the case where no row comes back.
                        var monitor = monitors.RepositoryMonitors_Extended.FirstOrDefault();

                        if (monitor?.ExecuteOn_Server_Id != null)
                            script = new ScopedStatementBlock(new SetContextStatement("server", monitor.ExecuteOn_Server_Name, script));
                    }

                    return await BuildTriggerExecution.CreateAsync(triggerExec, script);
                }
                else if (exec.ExecutionMode_Code == ExecutionMode.EventListener)
                {
                    using var db = new DB.Context(forLongRunning: false);
                    var listenerExec = await db.Executions_GetEventListenerExecutionAsync(exec.Execution_Id);
                    if (listenerExec == null)
                        throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding event listener execution.");

                    // Event listener plans are stored as bytes on the execution row. A null value
                    // is compiled as an empty, read-only stream.
                    using (var stream = new MemoryStream(listenerExec.PlanText_Bytes ?? new byte[0], false))
                    {
                        var output = Compiler.Compile(stream);
                        // Unlike the build path, the compile here is not timed by the init metric.
                        if (output.Script == null)
                            return FailedExecution(listenerExec, $"Error processing plan specified in event listener.{Environment.NewLine}Reasons:{Environment.NewLine}" + string.Join(Environment.NewLine, output.Errors.Where(e => e.Level >= ScriptErrorLevel.Warning)));

                        return await EventListenerExecution.CreateAsync(listenerExec, output.Script);
                    }
                }
                else if (exec.ExecutionMode_Code == ExecutionMode.RetentionPolicy)
                {
                    // Retention path: both the execution row and the policy it points to must
                    // exist. Either one missing throws, and no failed execution is returned.
                    using (var db = new DB.Context())
                    {
                        var retentionPolicyExecution = await db.Executions_GetRetentionPolicyExecutionAsync(exec.Execution_Id);
                        if (retentionPolicyExecution == null)
                            throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding retention policy execution.");

                        var retentionPolicy = await db.RetentionPolicies_GetRetentionPolicyAsync(retentionPolicyExecution.RetentionPolicy_Id);
                        if (retentionPolicy == null)
                            throw new InvalidOperationException($"Retention policy execution {exec.Execution_Id} has an invalid retention policy (ID={retentionPolicyExecution.RetentionPolicy_Id?.ToString() ?? "null"}).");

                        return new RetentionPolicyExecution(retentionPolicyExecution, retentionPolicy);
                    }
                }
                else if (exec.ExecutionMode_Code == ExecutionMode.PipelineStage)
                {
                    using (var db = new DB.Context())
                    {
                        var deploymentExec = await db.Executions_GetPipelineStageDeploymentExecutionAsync(exec.Execution_Id);
                        if (deploymentExec == null)
                            throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding pipeline stage deployment execution.");

                        // A build with no pipeline fails before any attempt to parse a pipeline
                        // id.
                        if (deploymentExec.Pipeline_Name == null)
                            return FailedExecution(deploymentExec, $"Build {deploymentExec.Build_Number} has no pipeline defined.");

                        var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, deploymentExec.Application_Id, deploymentExec.Pipeline_Name);
                        if (pipelineId == null)
                            return FailedExecution(deploymentExec, $"Execution {deploymentExec.Execution_Id} (release {deploymentExec.Release_Number}) does not have a valid pipeline name.");

                        var pipelineResults = await Pipeline.LoadFromRaftAsync(pipelineId).ConfigureAwait(false);

                        var pipeline = pipelineResults.Pipeline;

                        if (pipeline == null)
                            return FailedExecution(deploymentExec, $"Build {deploymentExec.Build_Number} refers to an invalid pipeline (ID={deploymentExec.Pipeline_Name}).");

                        // Collects whatever PipelineStageExecuter.Create reports. When Create
                        // returns null, the logger's status code and messages become the completed
                        // execution.
                        var logger = new MiniLogger();
                        var stageExecuter = PipelineStageExecuter.Create(deploymentExec, pipeline, logger);
                        if (stageExecuter == null)
                            return FailedExecution(deploymentExec.Execution_Id, logger);

                        return new PipelineStageDeploymentExecution(stageExecuter);
                    }
                }
                else
                {
                    throw new NotSupportedException("Invalid execution mode.");
                }
            }
            finally
            {
                // Runs for every outcome, including failed executions and exceptions, but the
                // metric is written only while Loupe diagnostics are enabled.
                if (Diagnostics.Loupe.Enabled)
                    EventMetric.Write(initMetric);
            }
        }

        /// <summary>
        /// Null arguments are rejected before any subscriber is called. With no subscribers the
        /// call does nothing.
        /// </summary>
        protected virtual void OnMessageLogged(LogMessageEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));

            this.MessageLogged?.Invoke(this, e);
        }

        /// <summary>
        /// Builds an OperationStatus from an executer thread's status and converts the current
        /// statement's descriptions to HTML. It calls itself on each background thread, so nested
        /// threads become nested statuses. A statement with no description gives null texts.
        /// </summary>
        public static OperationStatus GetOperationStatus(ExecuterThreadStatus s)
        {
            var statement = GetStatementDescription(s.CurrentStatement);
            return new OperationStatus(
                statement?.ShortDescription?.ToHtml(),
                statement?.LongDescription?.ToHtml(),
                s.PercentComplete,
                s.BackgroundThreads.Select(GetOperationStatus),
                s.CurrentStatementProgress,
                s.AsyncTitle
            );
        }

        /// <summary>
        /// Dispatches on the statement's runtime type, and the first matching case wins. A type
        /// with no case returns null, which GetOperationStatus shows as no description.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(Statement statement)
        {
            switch (statement)
            {
                case ActionStatement a:
                    return GetStatementDescription(a);
                case AssignVariableStatement a:
                    return GetStatementDescription(a);
                case AwaitStatement a:
                    return GetStatementDescription(a);
                case ExecutionDirectiveStatement e:
                    return GetStatementDescription(e);
                case IterationBlockStatement i:
                    return GetStatementDescription(i);
                case LogStatement l:
                    return GetStatementDescription(l);
                case PredicateStatement p:
                    return GetStatementDescription(p);
                case SetContextStatement s:
                    return GetStatementDescription(s);
                default:
                    return null;
            }
        }
        /// <summary>
        /// Asks the matching operation to describe the action. Any exception while looking it up or
        /// describing it falls back to the action's name as plain text.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(ActionStatement statement)
        {
            try
            {
                return Operation.GetOperationDescription(ExtensionsManager.TryGetOperation(statement.ActionName.Namespace, statement.ActionName.Name), statement);
            }
            catch
            {
                return new ExtendedRichDescription(new RichDescription(statement.ActionName.ToString()));
            }
        }
        private static ExtendedRichDescription GetStatementDescription(AssignVariableStatement statement)
        {
            return new ExtendedRichDescription(new RichDescription("Assigning ", new Hilite(statement.TargetExpression), " to ", new Hilite(statement.VariableValue)));
        }
        /// <summary>
        /// The token, when present, only adds a long description. The short text is the same either
        /// way.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(AwaitStatement statement)
        {
            if (string.IsNullOrEmpty(statement.Token))
                return new ExtendedRichDescription(new RichDescription("Waiting for background operations"));
            else
                return new ExtendedRichDescription(new RichDescription("Waiting for background operations"), new RichDescription("for token ", new Hilite(statement.Token)));
        }
        private static ExtendedRichDescription GetStatementDescription(ContextIterationStatement statement)
        {
            return new ExtendedRichDescription(new RichDescription("Iterating ", new Hilite(statement.ContextType), " contexts over ", new Hilite(statement.Source)));
        }
        /// <summary>
        /// Only exclusive directives with a token get a description; all others return null. A
        /// leading '!' means the token applies across all executions. Example: "!deploy" shows
        /// "deploy" with "across all executions", while "deploy" shows "in this execution".
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(ExecutionDirectiveStatement statement)
        {
            if (!statement.Exclusive || string.IsNullOrEmpty(statement.ExclusiveToken))
                return null;
            else
                return new ExtendedRichDescription(new RichDescription("Waiting for exclusive token ", new Hilite(statement.ExclusiveToken.TrimStart('!'))), new RichDescription(statement.ExclusiveToken.StartsWith("!") ? "across all executions" : "in this execution"));
        }
        private static ExtendedRichDescription GetStatementDescription(IterationBlockStatement statement)
        {
            return new ExtendedRichDescription(new RichDescription("Iterating over ", new Hilite(statement.Source)));
        }
        private static ExtendedRichDescription GetStatementDescription(LogStatement statement)
        {
            return new ExtendedRichDescription(new RichDescription("Log ", new Hilite(statement.Text)), new RichDescription("as ", new Hilite(statement.Level.ToString())));
        }
        private static ExtendedRichDescription GetStatementDescription(PredicateStatement statement)
        {
            return new ExtendedRichDescription(new RichDescription("If ", new Hilite(statement.Predicate.ToString())));
        }
        private static ExtendedRichDescription GetStatementDescription(SetContextStatement statement)
        {
            return new ExtendedRichDescription(new RichDescription("Setting ", new Hilite(statement.ContextType), " context to ", new Hilite(statement.ContextValue)));
        }

        /// <summary>
        /// Each FailedExecution overload takes the execution id from its row and passes it with the
        /// error message to a CompletedExecution.
        /// </summary>
        private static ActiveExecution FailedExecution(PipelineStageTargetExecutions_Extended buildExec, string errorMessage)
        {
            return new CompletedExecution(buildExec.Execution_Id, errorMessage);
        }
        private static ActiveExecution FailedExecution(BuildTriggerExecutions_Extended triggerExec, string errorMessage)
        {
            return new CompletedExecution(triggerExec.Execution_Id, errorMessage);
        }
        private static ActiveExecution FailedExecution(EventListenerExecutions_Extended eventExec, string errorMessage)
        {
            return new CompletedExecution(eventExec.Execution_Id, errorMessage);
        }
        private static ActiveExecution FailedExecution(PipelineStageDeploymentExecutions_Extended pipelineStageDeploymentExec, string errorMessage)
        {
            return new CompletedExecution(pipelineStageDeploymentExec.Execution_Id, errorMessage);
        }
        /// <summary>
        /// Used when the messages and status come from a MiniLogger instead of a single error
        /// string.
        /// </summary>
        private static ActiveExecution FailedExecution(int executionId, MiniLogger logger)
        {
            return new CompletedExecution(executionId, logger.StatusCode, logger.Messages);
        }

        /// <summary>
        /// A stored target index selects a target directly. An index at or past the number of
        /// targets returns null; for example, index 3 on a stage with three targets.
        /// </summary>
        private static PipelineStageTarget ResolveTarget(PipelineStage stage, PipelineStageTargetExecutions_Extended buildExec)
        {
            if (buildExec.PipelineStageTarget_Index != null)
            {
                var index = buildExec.PipelineStageTarget_Index.Value;
                if (index < stage.Targets.Count)
                    return stage.Targets[index];
                else
                    return null;
            }
            else
            {
                // Without an index, the first target whose environment and plan names both match,
                // ignoring case, is chosen. Nulls on either side count as empty strings, so a
                // target with no environment matches an execution with no environment name.
                return stage.Targets
                    .Where(t => string.Equals(t.EnvironmentName ?? "", buildExec.Environment_Name ?? "", StringComparison.OrdinalIgnoreCase))
                    .Where(t => string.Equals(t.PlanName ?? "", buildExec.Plan_Name ?? "", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
            }
        }
    }
}
