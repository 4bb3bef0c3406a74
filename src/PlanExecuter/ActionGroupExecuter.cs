/*
 * Runs one action group of a legacy deployment plan and records its progress through the DB log
 * calls. Execute first builds a list of contexts, one per deployable and server the group iterates
 * over. On a resumed run it drops contexts and actions that already ran before the recorded
 * failure. It then checks the group predicate for each context and runs each active action through
 * ExecuteAction, which retries the action, picks the matching executer type and turns the final
 * outcome into a success or an ActionExecutionError. Cancel may be called from another thread: it
 * shares cancelLock with ExecuteAction so the running executer is either cancelled directly or
 * never started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Xml;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.BuildMaster;
using Privobex.BuildMaster.Extensibility.Predicates;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.Serialization;
using Privobex.Diagnostics;
using Privobex.Extensibility.VariableFunctions;
using System.Threading;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    internal sealed class ActionGroupExecuter : DeploymentPlanExecuterBase
    {
        /// <summary>
        /// Executer for the attempt in progress; null between attempts. It is read and written only
        /// under cancelLock so Cancel never reaches a disposed executer.
        /// </summary>
        private ActionExecuter currentAction;
        /// <summary>
        /// Guards both isCanceled and currentAction, so setting the flag and publishing the
        /// executer are seen in one order.
        /// </summary>
        private object cancelLock = new object();
        /// <summary>
        /// Volatile so CurrentActionSequence can be read from another thread while Execute runs.
        /// </summary>
        private volatile int currentActionSequence;
        private bool isCanceled;
        /// <summary>
        /// Set by ExecuteAction on its first call. Execute passes its negation to Success, so the
        /// flag is true only when this instance ran no action.
        /// </summary>
        private bool hasAnyActions;

        /// <summary>
        /// lastActionExecution is the error saved by an earlier failed run. When it is given,
        /// Execute resumes at the recorded deployable, server and action sequence instead of
        /// starting over.
        /// </summary>
        public ActionGroupExecuter(DeploymentPlanExecuter planExecuter, DeploymentPlanActionGroup actionGroup, ActionExecutionError lastActionExecution = null)
        {
            this.PlanExecuter = planExecuter;
            this.ActionGroup = actionGroup;
            this.LastActionExecution = lastActionExecution;
        }

        public DeploymentPlanExecuter PlanExecuter { get; }

        public PromotionExecution PromotionExecution => this.PlanExecuter.PromotionExecution;
        public DeploymentPlanActionGroup ActionGroup { get; }
        public ActionExecutionError LastActionExecution { get; }

        /// <summary>
        /// Sequence of the action most recently started by Execute, kept for callers on other
        /// threads.
        /// </summary>
        public int CurrentActionSequence => this.currentActionSequence;

        private bool IsCanceled
        {
            get
            {
                lock (this.cancelLock)
                    return this.isCanceled;
            }
        }

        /// <summary>
        /// Never lets an exception escape. A failure inside an action group returns Failure with an
        /// ActionExecutionError, while an unexpected exception marks the whole execution failed and
        /// returns Failure(null).
        /// </summary>
        public ExecutionResult<ActionExecutionError> Execute()
        {
            try
            {
                // An inactive group counts as a success without logging a group start.
                if (!this.ActionGroup.IsActive)
                    return ExecutionResult<ActionExecutionError>.Success(true);

                var deployable = this.PromotionExecution.ResolveDeployable(this.ActionGroup.DeployableName, this.ActionGroup.DeployableApplicationId);
                // Contexts are built lazily with LINQ, so deployables are queried only when the
                // sequence is enumerated.
                var enumeratedContexts = new[] { new ActionGroupContext(this.PromotionExecution.Execution) }.AsEnumerable();

                // A group bound to a deployable that is not in this release logs a start with no
                // deployable and is skipped. hasAnyActions is still false here, so Success
                // receives true.
                if (!string.IsNullOrEmpty(this.ActionGroup.DeployableName) && deployable == null)
                {
                    DB.LegacyExecutions_BeginDeploymentPlanActionGroup(this.PlanExecuter.BuildExecutionDeploymentPlanId, this.ActionGroup.Id, null);
                    this.LogDebug("Skipping action group because deployable " + this.ActionGroup.DeployableName + " is not included in this release.");
                    return ExecutionResult<ActionExecutionError>.Success(!hasAnyActions);
                }

                if (deployable != null)
                    enumeratedContexts = enumeratedContexts.Select(c => c.SetDeployableId(deployable.Deployable_Id));

                // With no fixed deployable, iterating fans each context out into one per
                // deployable in the release, in ascending id order. The resume logic below relies
                // on that order, for example ids 3, 5, 8.
                if (this.ActionGroup.IterateDeployables && deployable == null)
                {
                    enumeratedContexts = enumeratedContexts.SelectMany(c =>
                    {
                        return this.PromotionExecution.GetAllDeployables(false).OrderBy(d => d.Deployable_Id).Select(d => c.SetDeployableId(d.Deployable_Id));
                    });
                }

                // The group start is recorded once, before any context runs, with the fixed
                // deployable if there is one.
                DB.LegacyExecutions_BeginDeploymentPlanActionGroup(this.PlanExecuter.BuildExecutionDeploymentPlanId, this.ActionGroup.Id, deployable?.Deployable_Id);


                // Built with no context server, so ResolveServer returns null when neither an id
                // nor a variable is given, which lets callers fall back with ??.
                var contextServerResolver = new ScopedServerResolver();

                // Each context becomes one context per member of its group server, ordered by
                // Server_Id. A context whose server is not a group runs on that server alone.
                if (this.ActionGroup.IterateServers)
                {
                    var serverContexts = new List<ActionGroupContext>();

                    foreach (var context in enumeratedContexts)
                    {
                        // Any exception thrown while resolving the group server, such as an
                        // unknown id or name, is caught by the outer handler and fails the whole
                        // execution.
                        var groupServer = contextServerResolver.ResolveServer(this.ActionGroup.ServerId, this.ActionGroup.ServerVariableName, context);
                        if (groupServer.ServerType_Code == ServerTypeCodes.Group)
                        {
                            var serversInGroup = DB.Servers_GetServersInGroup(groupServer.Server_Id, YN.No).ToList();
                            // An empty group adds no contexts, so the group silently does nothing
                            // for that deployable apart from this warning.
                            if (serversInGroup.Count == 0)
                                this.LogWarning($"Server group {groupServer.Server_Name} (ID: {groupServer.Server_Id}) contains no servers. This action group will not execute for the current deployable.");

                            serverContexts.AddRange(serversInGroup.OrderBy(s => s.Server_Id).Select(s => context.SetServerId(s.Server_Id)));
                        }
                        else
                        {
                            this.LogWarning($"Action group is set to iterate over servers, but the action group server is not a server group. The group will only execute against server {groupServer.Server_Name} (ID: {groupServer.Server_Id}).");
                            serverContexts.Add(context.SetServerId(groupServer.Server_Id));
                        }
                    }

                    // Materialised into a list here, so later enumerations reuse these contexts
                    // and don't resolve servers again.
                    enumeratedContexts = serverContexts;
                }

                // SkipWhile only drops leading contexts, so this works because contexts are
                // ordered by id. For deployables 3, 5, 8 and a recorded deployable 5, the run
                // restarts at 5. A null id compares as not less, which stops the skipping.
                if (this.LastActionExecution != null)
                {
                    if (this.ActionGroup.IterateDeployables && this.LastActionExecution.IteratedDeployableId != null)
                        enumeratedContexts = enumeratedContexts.SkipWhile(c => c.DeployableId < this.LastActionExecution.IteratedDeployableId);
                    // With both iterations on, the sequence is ordered by deployable and then
                    // server, so skipping ends at the first context whose server id is not below
                    // the recorded one.
                    if (this.ActionGroup.IterateServers && this.LastActionExecution.IteratedServerId != null)
                        enumeratedContexts = enumeratedContexts.SkipWhile(c => c.ServerId < this.LastActionExecution.IteratedServerId);
                }

                foreach (var context in enumeratedContexts)
                {
                    // The predicate is deserialized again for each context, so variable
                    // replacement works on a fresh copy each time and doesn't carry values over
                    // from an earlier context.
                    if (!string.IsNullOrEmpty(this.ActionGroup.PredicateConfig))
                    {
                        this.LogDebug($"Evaluating predicate (deployable: {context.DeployableId}, server: {context.ServerId})...");

                        PredicateBase predicate;
                        try
                        {
                            predicate = (PredicateBase)Persistence.DeserializeFromPersistedObjectXml(this.ActionGroup.PredicateConfig);
                        }
                        catch (Exception ex)
                        {
                            this.LogError("The predicate could not be initialized; a BuildMaster extension may be missing: " + ex);
                            // An unloadable predicate fails the group at action sequence 0 for the
                            // current context.
                            return ExecutionResult<ActionExecutionError>.Failure(new ActionExecutionError(this.ActionGroup.Id, 0, context.DeployableId, context.ServerId, null, null, false));
                        }

                        try
                        {
                            Util.Variables.ApplyVariableReplacementsToPersistentProperties(predicate, new LegacyVariableEvaluationContext(context));
                        }
                        catch (Exception ex)
                        {
                            this.LogError("The predicate could not be initialized; unhandled exception trying to replace variables: " + ex);
                            return ExecutionResult<ActionExecutionError>.Failure(new ActionExecutionError(this.ActionGroup.Id, 0, context.DeployableId, context.ServerId, null, null, false));
                        }

                        // A false predicate skips only this context. The remaining contexts are
                        // still evaluated.
                        if (!predicate.Evaluate(context))
                        {
                            this.LogDebug("Predicate evaluated to false; skipping action group for current context.");
                            continue;
                        }
                        else
                        {
                            this.LogDebug("Predicate evaluated to true; executing action group for current context.");
                        }
                    }


                    Servers serverInfo = null;

                    try
                    {
                        // A context from server iteration already names its server. Otherwise the
                        // group-level id or variable is resolved, and that may still yield null
                        // when the group has neither.
                        if (context.ServerId != null)
                            serverInfo = contextServerResolver.TryGetServer(context.ServerId.Value);
                        else
                            serverInfo = contextServerResolver.ResolveServer(this.ActionGroup.ServerId, this.ActionGroup.ServerVariableName, context);
                    }
                    catch (Exception ex)
                    {
                        // The message reports the context server id if there is one, else the
                        // group server id, else the server variable name.
                        this.LogError(string.Format("The server for the executing action group could not be resolved correctly, verify that server (ID or name: {0}) exists. The error was: {1}", context.ServerId != null ? (object)context.ServerId.Value : this.ActionGroup.ServerId ?? (object)this.ActionGroup.ServerVariableName, ex));
                        return ExecutionResult<ActionExecutionError>.Failure(new ActionExecutionError(this.ActionGroup.Id, 0, null, null, null, null, true));
                    }

                    foreach (var actionInfo in this.ActionGroup.Actions)
                    {
                        // Inactive actions are skipped without touching currentActionSequence.
                        if (actionInfo.Active_Indicator == false)
                            continue;
                        // Without deployable iteration, actions below the recorded sequence are
                        // skipped in every context. For example, with a recorded sequence of 4,
                        // actions 1 to 3 never run again.
                        if (this.LastActionExecution != null && actionInfo.Action_Sequence < this.LastActionExecution.ActionSequence && !this.ActionGroup.IterateDeployables)
                            continue;
                        // With deployable iteration, earlier actions are skipped only for the
                        // deployable that failed. Later deployables run all their actions.
                        if (this.LastActionExecution != null && 
                            actionInfo.Action_Sequence < this.LastActionExecution.ActionSequence && 
                            this.ActionGroup.IterateDeployables && 
                            context.DeployableId == this.LastActionExecution.IteratedDeployableId)
                            continue;

                        this.currentActionSequence = actionInfo.Action_Sequence;

                        // An action with no server of its own inherits the group or context
                        // server. Because the resolver has no context server, ResolveServer
                        // returns null in that case and ?? supplies serverInfo.
                        var sourceServer = contextServerResolver.ResolveServer(actionInfo.Server_Id, actionInfo.Server_Variable_Name, context) ?? serverInfo;
                        // A pool is swapped for the server the promotion execution hands out for
                        // that pool, and the result is resolved by id.
                        if (sourceServer != null && sourceServer.ServerType_Code == ServerTypeCodes.Pool)
                        {
                            this.LogDebug($"Requesting server from pool {sourceServer.Server_Name} (ID: {sourceServer.Server_Id})...");
                            sourceServer = contextServerResolver.ResolveServer(this.PromotionExecution.GetServerPoolServerId(sourceServer.Server_Id), (string)null, context);
                            this.LogDebug($"Using server {sourceServer.Server_Name} (ID: {sourceServer.Server_Id})");
                        }

                        // The target server has no fallback and stays null when the action names
                        // none. Only dual-agent actions use it.
                        var targetServer = contextServerResolver.ResolveServer(actionInfo.Target_Server_Id, actionInfo.Target_Server_Variable_Name, context);
                        if (targetServer != null && targetServer.ServerType_Code == ServerTypeCodes.Pool)
                        {
                            this.LogDebug($"Requesting server from pool {targetServer.Server_Name} (ID: {targetServer.Server_Id})...");
                            targetServer = contextServerResolver.ResolveServer(this.PromotionExecution.GetServerPoolServerId(targetServer.Server_Id), (string)null, context);
                            this.LogDebug($"Using server {targetServer.Server_Name} (ID: {targetServer.Server_Id})");
                        }


                        // A group source server runs the action once per member server, each with
                        // a context narrowed to that server.
                        if (sourceServer != null && sourceServer.ServerType_Code == ServerTypeCodes.Group)
                        {
                            var servers = DB.Servers_GetServersInGroup(sourceServer.Server_Id, false).ToList();
                            // An empty group skips only this action. The group continues with its
                            // next action.
                            if (servers.Count == 0)
                            {
                                this.LogWarning($"Server group {sourceServer.Server_Name} (ID: {sourceServer.Server_Id}) contains no servers. Action #{actionInfo.Action_Sequence} will not execute.");
                                continue;
                            }

                            foreach (var server in servers)
                            {
                                // When resuming without server iteration, member servers with ids
                                // below the recorded action server are skipped.
                                if (this.LastActionExecution != null && server.Server_Id < this.LastActionExecution.ActionServerId && !this.ActionGroup.IterateServers)
                                    continue;

                                // With server iteration, a member is skipped only when it is the
                                // recorded iterated server and its id is below the recorded action
                                // server.
                                if (this.LastActionExecution != null && server.Server_Id < this.LastActionExecution.ActionServerId && this.ActionGroup.IterateServers && server.Server_Id == this.LastActionExecution.IteratedServerId)
                                    continue;

                                // The first failing member stops the whole group and its error is
                                // returned as is.
                                var result = this.ExecuteAction(actionInfo, context.SetServerId(server.Server_Id), server);
                                if (!result.Succeeded)
                                    return result;
                            }
                        }
                        else
                        {
                            // The context's server is replaced by the source server id, or cleared
                            // when there is none, before the action runs.
                            var result = this.ExecuteAction(actionInfo, context.SetServerId(sourceServer?.Server_Id), sourceServer, targetServer);
                            if (!result.Succeeded)
                                return result;
                        }
                    }
                }

                return ExecutionResult<ActionExecutionError>.Success(!hasAnyActions);
            }
            catch (Exception ex)
            {
                this.LogError("Unhandled exception: " + ex);
                this.PromotionExecution.EnsureExecutionFailure();
                return ExecutionResult<ActionExecutionError>.Failure(null);
            }
        }

        public void Cancel()
        {
            lock (this.cancelLock)
            {
                if (!this.isCanceled)
                {
                    this.isCanceled = true;
                    this.currentAction?.Cancel();
                }
            }
        }

        protected override int CreateBuildExecutionActionLogEntry()
        {
            // Opens a log row for this group's sequence with action sequence 0, attempt 1, no
            // server and an empty description, and returns its id.
            return DB.LegacyExecutions_BeginAction(this.PlanExecuter.BuildExecutionDeploymentPlanId, this.ActionGroup.Sequence, 0, null, 1, null, string.Empty, null).Value;
        }

        /// <summary>
        /// Makes Retry_Count + 1 attempts, passing the attempt number i to the log. For example,
        /// Retry_Count 2 gives attempts 1, 2 and 3. It returns on the first success. Otherwise the
        /// result depends on ResumeNextOnFailure_Indicator and cancellation.
        /// </summary>
        private ExecutionResult<ActionExecutionError> ExecuteAction(ActionGroupActions_Extended actionInfo, ActionGroupContext context, Servers sourceServer = null, Servers targetServer = null)
        {
            // Holds the nested plan error from the last failed attempt of an
            // ExecuteDeploymentPlanAction, so it can be stored in the final error for a later
            // resume.
            PlanExecutionError planError = null;
            this.hasAnyActions = true;

            for (int i = 1; i <= actionInfo.Retry_Count + 1; i++)
            {
                ActionBase action;
                ActionExecuter actionExecuter;

                try
                {
                    // The action is deserialized again on every attempt, so each retry starts from
                    // its unreplaced configuration.
                    action = (ActionBase)Persistence.DeserializeFromPersistedObjectXml(actionInfo.Action_Configuration);
                }
                catch (TypeLoadException ex)
                {
                    this.LogError(ex.Message);
                    this.LogWarning("The legacy action '" + ex.TypeName + "' is missing.");
                    this.LogWarning("If you upgraded from a version of BuildMaster before v6, you may need to install a legacy extension.");
                    this.LogWarning("See KB#1156 for more details: https://vendor.example/support/kb/1156/buildmaster-60-upgrade-notes#upgrading-extensions");
                    // A missing action type fails at once with no retry and no log row, because
                    // the type can't load on a later attempt either.
                    return ExecutionResult<ActionExecutionError>.Failure(new ActionExecutionError(this.ActionGroup.Id, actionInfo.Action_Sequence, null, null, null, null, false));
                }
                catch (Exception ex)
                {
                    this.LogError(ex.Message);
                    return ExecutionResult<ActionExecutionError>.Failure(new ActionExecutionError(this.ActionGroup.Id, actionInfo.Action_Sequence, null, null, null, null, false));
                }

                // Starts from the stored variable values for the source server, deployable and
                // execution, keyed case-insensitively.
                var variables = DB.Variables_GetVariableValues(null, null, sourceServer?.Server_Id, null, null, context.DeployableId, null, null, null, context.ExecutionId).ToDictionary(v => v.Variable_Name, v => v.Value_Text, StringComparer.OrdinalIgnoreCase);

                // Scoped variables are applied in ascending Scope order, so a later scope
                // overwrites a same-named value from an earlier one or from the stored values.
                foreach (var v in BuildMasterVariable.GetVariablesAccessibleFromScope(context, null, true, true, false).OrderBy(v => v.Scope))
                    variables[v.Name.Name] = v.UnprocessedValue;

                int executionActionLogId;
                // Each attempt gets its own log row. The row stores the variable set as compact
                // XML of Var elements with N and V attributes, with null values written as empty
                // strings.
                executionActionLogId = DB.LegacyExecutions_BeginAction(this.PlanExecuter.BuildExecutionDeploymentPlanId, this.ActionGroup.Sequence, actionInfo.Action_Sequence, sourceServer?.Server_Name, i, SmallXml(new XElement("Vars", variables.Select(v => new XElement("Var", new XAttribute("N", v.Key), new XAttribute("V", v.Value ?? string.Empty))))), action.GetActionDescription().ToString(), null).Value;
                // Checked after the log row exists. A cancel here leaves the retry loop, and the
                // code after the loop then returns Failure.
                if (this.IsCanceled)
                    break;


                
                if (action is ExecuteDeploymentPlanAction planAction)
                {
                    try
                    {

                        // The nested plan logs under this action's row. On resume it gets the
                        // nested error saved by the earlier run.
                        var result = this.PromotionExecution.ExecutePlan(planAction.DeploymentPlanId, executionActionLogId, this.LastActionExecution?.NestedPlanError);
                        DB.LegacyExecutions_CompleteAction(executionActionLogId, result.Succeeded ? LegacyExecutionStatus.Succeeded : LegacyExecutionStatus.Failed);
                        if (result.Succeeded)
                            return ExecutionResult<ActionExecutionError>.Success(false);

                        planError = result.Details;
                        // A failed nested plan keeps its details in planError and moves on to the
                        // next attempt.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        DB.LegacyExecutions_AppendActionLog(executionActionLogId, 30, ex.ToString());
                        DB.LegacyExecutions_CompleteAction(executionActionLogId, LegacyExecutionStatus.Failed);
                        continue;
                    }
                }
                else
                {
                    actionExecuter = null;
                    try
                    {
                        // Dual-agent actions prepare both the source and the target server and are
                        // given the target id.
                        if (action is DualAgentBasedActionBase dualAgentAction)
                        {
                            this.PromotionExecution.EnsureServerIsPrepared(sourceServer.Server_Id);
                            this.PromotionExecution.EnsureServerIsPrepared(targetServer.Server_Id);

                            actionExecuter = new DualAgentBasedActionExecuter(dualAgentAction, context, executionActionLogId, targetServer.Server_Id, actionInfo.ExtensionConfiguration_Id, variables);
                        }
                        else if (action is AgentBasedActionBase agentAction)
                        {
                            // An agent action with no server fails at once with no retry, after
                            // logging the reason on its row.
                            if (sourceServer == null)
                            {
                                DB.LegacyExecutions_AppendActionLog(executionActionLogId, 30, "Action does not have a server and no server was inherited from the parent group.");
                                DB.LegacyExecutions_CompleteAction(executionActionLogId, LegacyExecutionStatus.Failed);

                                return ExecutionResult<ActionExecutionError>.Failure(new ActionExecutionError(this.ActionGroup.Id, actionInfo.Action_Sequence, this.ActionGroup.IterateDeployables ? context.DeployableId : null, this.ActionGroup.IterateServers ? context.ServerId : null, sourceServer?.Server_Id, planError, true));
                            }

                            this.PromotionExecution.EnsureServerIsPrepared(sourceServer.Server_Id);

                            actionExecuter = new AgentBasedActionExecuter(agentAction, context, executionActionLogId, actionInfo.ExtensionConfiguration_Id, variables);
                        }
                        else
                        {
                            actionExecuter = new ActionExecuter(action, context, executionActionLogId, actionInfo.ExtensionConfiguration_Id, variables);
                        }

                        // The handler applies variables to this attempt's action instance using
                        // the executer, the merged variable set and the execution's variable
                        // support code.
                        actionExecuter.ReplaceVariables += (s, e) => Util.Variables.ApplyVariableReplacementsToPersistentProperties(action, new LegacyVariableEvaluationContext(actionExecuter, variables), this.PromotionExecution.Execution.VariableSupport_Code);
                        actionExecuter.Initialize();

                        // The running executer is published under the same lock as Cancel. That
                        // way Cancel either sees it and cancels it, or has set the flag, which is
                        // checked here before it starts.
                        lock (this.cancelLock)
                        {
                            this.currentAction = actionExecuter;
                            if (this.isCanceled)
                                break;
                        }

                        // A true result means success. A false result marks the row failed and
                        // moves on to the next attempt.
                        if (actionExecuter.ExecuteAction(actionInfo.ResumeNextOnFailure_Indicator, actionInfo.LogFailureAsWarning_Indicator))
                        {
                            DB.LegacyExecutions_CompleteAction(executionActionLogId, LegacyExecutionStatus.Succeeded);
                            return ExecutionResult<ActionExecutionError>.Success(false);
                        }

                        DB.LegacyExecutions_CompleteAction(executionActionLogId, LegacyExecutionStatus.Failed);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // An exception during setup or execution also uses up one attempt, and its
                        // text is appended to the row's log.
                        DB.LegacyExecutions_AppendActionLog(executionActionLogId, 30, ex.ToString());
                        DB.LegacyExecutions_CompleteAction(executionActionLogId, LegacyExecutionStatus.Failed);
                        continue;
                    }
                    finally
                    {
                        // Runs on return, break and continue alike, so Cancel can't see an
                        // executer that has already been disposed.
                        lock (this.cancelLock)
                            this.currentAction = null;

                        actionExecuter?.Dispose();
                    }
                }
            }
            
            // Reached after all attempts fail or after a cancel. The error carries the deployable
            // and server ids only for the dimensions the group iterates, which is what Execute's
            // resume filters compare against.
            if (actionInfo.ResumeNextOnFailure_Indicator == false || this.IsCanceled)
                return ExecutionResult<ActionExecutionError>.Failure(new ActionExecutionError(this.ActionGroup.Id, actionInfo.Action_Sequence, this.ActionGroup.IterateDeployables ? context.DeployableId : null, this.ActionGroup.IterateServers ? context.ServerId : null, sourceServer?.Server_Id, planError, true));

            // With resume-next on, the execution is still marked failed, but Success lets the
            // group go on to its next action.
            this.PromotionExecution.EnsureExecutionFailure();
            return ExecutionResult<ActionExecutionError>.Success(false);
        }

        /// <summary>
        /// Writes the element without indentation. The writer is disposed first so its output is
        /// flushed before the string is read.
        /// </summary>
        private static string SmallXml(XElement element)
        {
            using (var sw = new StringWriter())
            {
                using (var writer = XmlWriter.Create(sw, new XmlWriterSettings { CloseOutput = false, Indent = false }))
                {
                    element.WriteTo(writer);
                }
                return sw.ToString();
            }
        }

        /// <summary>
        /// Caches servers by id and by case-insensitive name for one Execute call, so repeated
        /// lookups across contexts and actions don't query the database again.
        /// </summary>
        private sealed class ScopedServerResolver
        {
            private Servers contextServer;
            private Dictionary<int, Servers> serversById = new Dictionary<int, Servers>();
            private Dictionary<string, Servers> serversByName = new Dictionary<string, Servers>(StringComparer.OrdinalIgnoreCase);

            public ScopedServerResolver(Servers contextServer = null)
            {
                this.contextServer = contextServer;
                if (contextServer != null)
                {
                    this.serversById.Add(contextServer.Server_Id, contextServer);
                    this.serversByName.Add(contextServer.Server_Name, contextServer);
                }
            }

            public Servers TryGetServer(int serverId)
            {
                var server = this.serversById.GetValueOrDefault(serverId);
                if (server == null)
                {
                    // On a miss, this fetches only that one server. The name entry uses the
                    // indexer so an existing entry for the same name is overwritten.
                    server = DB.Servers_GetServer(serverId).Servers.FirstOrDefault();
                    if (server != null)
                    {
                        this.serversById.Add(server.Server_Id, server);
                        this.serversByName[server.Server_Name] = server;
                    }
                }
                return server;
            }

            public Servers TryGetServer(string serverName)
            {
                var server = this.serversByName.GetValueOrDefault(serverName);
                if (server == null)
                {
                    // A name miss reloads every server and replaces both caches. Names that differ
                    // only by case are collapsed, and the first one returned wins.
                    var servers = DB.Servers_GetServers(YN.No).ToList();
                    this.serversById = servers.ToDictionary(s => s.Server_Id);
                    this.serversByName = servers.GroupBy(s => s.Server_Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                    server = this.serversByName.GetValueOrDefault(serverName);
                }
                return server;
            }

            public Servers ResolveServer(int? serverId, string serverVariableName, ActionGroupContext context)
            {
                // The variable name is wrapped as ${name}, parsed, and evaluated against the
                // context. The resulting text is then looked up as a server name.
                return ResolveServer(serverId, !string.IsNullOrEmpty(serverVariableName) ? VariableExpressionTree.Parse("${" + serverVariableName + "}", VariableSupportCodes.New) : null, context);
            }
            public Servers ResolveServer(int? serverId, VariableExpressionTree serverVariable, ActionGroupContext context)
            {
                // An id takes priority over a variable. An id or name that doesn't resolve throws
                // instead of returning null, and null comes back only when neither is given.
                if (serverId != null)
                {
                    var s = this.TryGetServer(serverId.Value);
                    if (s == null)
                        throw new InvalidOperationException();

                    return s;
                }
                else if (serverVariable != null)
                {
                    var value = serverVariable.Evaluate(new LegacyVariableEvaluationContext(context));
                    var s = this.TryGetServer(value);
                    if (s == null)
                        throw new InvalidOperationException();

                    return s;
                }

                return this.contextServer;
            }
        }

        /// <summary>
        /// Carries the execution plus an optional deployable and server id. Each Set method returns
        /// a copy, so contexts already handed out never change.
        /// </summary>
        private sealed class ActionGroupContext : Privobex.BuildMaster.Extensibility.IGenericBuildMasterContext, IVariableFunctionContext, IActionExecutionContext
        {
            private BuildExecutions_Extended execution;
            private int? deployableId;
            private int? serverId;

            public ActionGroupContext(BuildExecutions_Extended execution)
            {
                this.execution = execution;
            }
            private ActionGroupContext(ActionGroupContext other)
            {
                this.execution = other.execution;
                this.deployableId = other.deployableId;
                this.serverId = other.serverId;
            }

            public int? ApplicationGroupId => this.execution.ApplicationGroup_Id;
            public int? ApplicationId => this.execution.Application_Id;
            public string ReleaseNumber => this.execution.Release_Number;
            public string BuildNumber => this.execution.Build_Number;
            public int? DeployableId => this.deployableId;
            public int? ExecutionId => this.execution.Execution_Id;
            public int? EnvironmentId => this.execution.Environment_Id;
            public int? ServerId => this.serverId;
            public int? ServerRoleId => null;
            public int PromotionId => this.execution.Promotion_Id;


            public ActionGroupContext SetDeployableId(int? deployableId)
            {
                // When the value is unchanged, the same instance is returned instead of a copy.
                if (deployableId == this.deployableId)
                    return this;

                return new ActionGroupContext(this) { deployableId = deployableId };
            }

            public ActionGroupContext SetServerId(int? serverId)
            {
                if (serverId == this.serverId)
                    return this;

                return new ActionGroupContext(this) { serverId = serverId };
            }

            /// <summary>
            /// These explicit implementations call .Value, so they throw when the execution has no
            /// execution, application or environment id.
            /// </summary>
            int IActionExecutionContext.ExecutionId => this.ExecutionId.Value;
            int IActionExecutionContext.ExecutionPlanActionId => 0;
            int IActionExecutionContext.ApplicationId => this.ApplicationId.Value;
            int IActionExecutionContext.EnvironmentId => this.EnvironmentId.Value;
            long IActionExecutionContext.NumericReleaseNumber => this.execution.Release_Sequence;
            int? Privobex.BuildMaster.Extensibility.IGenericBuildMasterContext.PromotionId => this.PromotionId;
            int? IVariableFunctionContext.ProjectId => null;
            /// <summary>
            /// Variable functions get an empty cancellation token, and action execution gets no
            /// variables and no cancellation token through this context.
            /// </summary>
            System.Threading.CancellationToken IVariableFunctionContext.CancellationToken => default(CancellationToken);
            IDictionary<string, string> IActionExecutionContext.Variables => null;
            IActionCancellationToken IActionExecutionContext.CancellationToken => null;
        }
    }
}
