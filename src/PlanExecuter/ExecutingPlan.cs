/*
 * Runs the plan actions of one build execution one at a time on a background task, asking the
 * database for each next action until none comes back. Before the first action it starts
 * preparing, in parallel, every server the execution uses. Servers recorded for the previous
 * execution get an already finished task and are not prepared again. Each action waits for its
 * source and target servers, merges its variable values into a shared case-insensitive dictionary,
 * and runs through an executer. That executer is held under a lock so Cancel and Dispose can reach
 * it from other threads. A group whose predicate fails is skipped as a whole.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.BuildMaster.Files;
using Privobex.Data;
using Privobex.Diagnostics;
using Sd = Privobex.BuildMaster.Data.StoredProcs;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    /// <summary>Represents the execution of a plan on the build master service.</summary>
    internal sealed class ExecutingPlan
    {
        /// <summary>
        /// The executer for the action now running, or null before the first action is set up; it
        /// is written and read only under executerLock.
        /// </summary>
        private ActionExecuter currentExecuter = null;
        /// <summary>
        /// When set, servers recorded for that execution count as already prepared in
        /// InitializeServers.
        /// </summary>
        private int? previousExecutionId;
        /// <summary>
        /// One preparation task per server ID, keyed so Add throws on a second entry for the same
        /// ID. It is changed only from methods that ExecutePlan calls, so only the plan thread
        /// touches it.
        /// </summary>
        private SortedList<int, Task> initServerTasks = new SortedList<int, Task>();
        private object executerLock = new object();

        public ExecutingPlan(int executionId, int? previousExecutionId)
        {
            this.ExecutionId = executionId;
            // Names compare case-insensitively, so "Path" and "PATH" are the same variable for
            // every action of this execution.
            this.Variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            this.previousExecutionId = previousExecutionId;
        }

        /// <summary>Gets the unique ID of the execution.</summary>
        public int ExecutionId { get; private set; }
        /// <summary>Gets variable values.</summary>
        public Dictionary<string, string> Variables { get; private set; }
        /// <summary>Gets the action executer currently executing the plan action.</summary>
        public ActionExecuter CurrentExecuter
        {
            get
            {
                lock (this.executerLock)
                    return this.currentExecuter;
            }
        }

        /// <summary>Causes the plan to start executing asynchronously.</summary>
        public Task ExecuteAsync()
        {
            // LongRunning suits ExecutePlan, which blocks on database calls, server waits and
            // action runs for the whole plan. The task faults only if an exception escapes
            // ExecutePlan.
            return Task.Factory.StartNew(this.ExecutePlan, TaskCreationOptions.LongRunning);
        }
        /// <summary>Cancels the execution.</summary>
        public void Cancel()
        {
            // Until the first executer is stored there is nothing to cancel, and the loop keeps
            // fetching actions.
            lock (this.executerLock)
            {
                if (this.currentExecuter != null)
                    this.currentExecuter.Cancel();
            }
        }
        /// <summary>Disposes the object.</summary>
        public void Dispose()
        {
            // Earlier executers are disposed as ExecutePlan replaces them, but the last one is
            // only released here.
            lock (this.executerLock)
            {
                if (this.currentExecuter != null)
                    this.currentExecuter.Dispose();
            }
        }

        private void ExecutePlan()
        {
            // Fetched outside the try, so a failure here escapes and faults the task returned by
            // ExecuteAsync.
            var actionInfo = this.GetNextAction();

            try
            {
                // Inside the try, so a failure here is logged against the fetched action,
                // which is then completed.
                if (actionInfo != null)
                    this.InitializeServers(actionInfo.Application_Id);

                // The -1 start makes the first action's group get checked. Later it holds the last
                // group whose predicate passed or that had none, so later actions of that group
                // skip the check.
                int? lastPlanActionGroupId = -1;
                while (actionInfo != null)
                {
                    // Later values overwrite earlier ones of the same name, so variables carry
                    // forward from action to action.
                    var dt = Sd.BuildExecutionPlanAction_GetVariableValues(actionInfo.BuildExecution_PlanAction_Id, "Y").Execute();
                    foreach (var v in dt)
                        this.Variables[v.Variable_Name] = v.Value_Text;

                    if (actionInfo.Server_Id != null)
                    {
                        // On a failed preparation the action has already been logged and
                        // completed, and returning ends the whole execution with no further
                        // actions fetched.
                        if (!this.EnsureServerIsPrepared(actionInfo, actionInfo.Server_Id.Value))
                            return;
                    }

                    if (actionInfo.Target_Server_Id != null)
                    {
                        if (!this.EnsureServerIsPrepared(actionInfo, actionInfo.Target_Server_Id.Value))
                            return;
                    }

                    Logger.Information("[Exec #{0}] Executing PlanAction #{1}.", this.ExecutionId, actionInfo.BuildExecution_PlanAction_Id);
                    // The persisted XML is deserialized and cast to ActionBase; a parse or cast
                    // failure falls into the catch below.
                    var action = (ActionBase)Util.Persistence.DeserializeFromPersistedObjectXml(actionInfo.Action_Configuration);

                    var executer = CreateActionExecuter(action, actionInfo, this.Variables);
                    executer.Initialize();

                    // The new executer replaces the old one under the lock, so Cancel from another
                    // thread targets the action about to run.
                    lock (this.executerLock)
                    {
                        if (this.currentExecuter != null)
                            this.currentExecuter.Dispose();

                        this.currentExecuter = executer;
                    }

                    // A group's predicate is checked only when the group changes, and it is
                    // evaluated against the already initialized executer.
                    if (lastPlanActionGroupId != actionInfo.Original_PlanActionGroup_Id)
                    {
                        var actionGroup = Sd.Plans_GetPlanActionGroup(actionInfo.Original_PlanActionGroup_Id).ExecuteDataRow();
                        // A DBNull predicate means the group has no condition and always runs.
                        if (!actionGroup["Predicate_Configuration"].Equals(DBNull.Value))
                        {
                            var predicate = (Privobex.BuildMaster.Extensibility.Predicates.PredicateBase)Util.Persistence.DeserializeFromPersistedObjectXml((string)actionGroup["Predicate_Configuration"]);
                            if (!predicate.Evaluate(executer))
                            {
                                Logger.Information(
                                    "[Exec #{0}] ExecPlanActionId #{1} (PlanActionGroup {3}) skipped because conditions for \"{2}\" predicate were not met.",
                                    this.ExecutionId, actionInfo.BuildExecution_PlanAction_Id, predicate, actionInfo.Original_PlanActionGroup_Id
                                );
                                // lastPlanActionGroupId is left unchanged here, so if the next
                                // fetched action is in the same group its predicate is evaluated
                                // again.
                                Sd.Executions_SkipPlan(this.ExecutionId, actionInfo.Original_PlanActionGroup_Id).ExecuteNonQuery();
                                actionInfo = this.GetNextAction();
                                continue;
                            }
                        }

                        lastPlanActionGroupId = actionInfo.Original_PlanActionGroup_Id;
                    }

                    // Any indicator value other than "Y" counts as false.
                    executer.ExecuteAction(actionInfo.ResumeNextOnFailure_Indicator == "Y", actionInfo.LogFailureAsWarning_Indicator == "Y");
                    Logger.Information("[Exec #{0}] PlanAction #{1} complete.", executer.PlanAction.Execution_Id, executer.PlanAction.BuildExecution_PlanAction_Id);
                    Sd.Executions_CompleteAction(executer.PlanAction.BuildExecution_PlanAction_Id).ExecuteNonQuery();

                    actionInfo = this.GetNextAction();
                }
            }
            catch (Exception ex)
            {
                // The exception is written to the current action's log, that action is completed,
                // and the execution ends without fetching more. If GetNextAction throws,
                // actionInfo still holds the previous action, so that is the one logged.
                if (actionInfo != null)
                {
                    Logger.Error("[Exec #{0}] Unhandled exception: {1}", this.ExecutionId, ex);
                    Sd.Executions_AppendActionLog(actionInfo.BuildExecution_PlanAction_Id, (int)PlanLogLevels.Error, ex.ToString()).ExecuteNonQuery();
                    Sd.Executions_CompleteAction(actionInfo.BuildExecution_PlanAction_Id).ExecuteNonQuery();
                    return;
                }

                throw;
            }

            // Reached only when GetNextAction returns null.
            Logger.Debug("[Exec #{0}] No action found; removing execution.", this.ExecutionId);
        }
        /// <summary>Initializes the servers in advance to save some time.</summary>
        private void InitializeServers(int applicationId)
        {
            var serverIds = Sd.Executions_GetServers(this.ExecutionId).Execute().Select(s => s.Server_Id);

            IEnumerable<int> sameServersIds = Enumerable.Empty<int>();
            // Example: this execution uses servers 1, 2 and 3 and the previous one used 2. Server
            // 2 gets a finished no-op task, while 1 and 3 are prepared in parallel. A server only
            // in the previous execution also gets a no-op entry.
            if (this.previousExecutionId != null)
            {
                sameServersIds = Sd.Executions_GetActualServersUsed(this.previousExecutionId).Execute().Select(s => s.Server_Id);
                foreach (var id in sameServersIds)
                {
                    var task = new Task(() => { }); // dummy task
                    task.RunSynchronously(); // shortcut, run it right away
                    this.initServerTasks.Add(id, task);
                }

                serverIds = serverIds.Except(sameServersIds);
            }

            foreach (int serverId in serverIds)
            {
                int id = serverId; // closure copy
                // Each preparation starts at once and runs alongside the action loop until
                // EnsureServerIsPrepared waits on it.
                this.initServerTasks.Add(id, Task.Factory.StartNew(() => PrepareServer(id, applicationId), TaskCreationOptions.PreferFairness));
            }
        }
        /// <summary>Ensures server has been prepared for use, returning false if there were any issues.</summary>
        /// <param name="actionInfo">The action about to be executed (used for logging).</param>
        /// <param name="serverId">The server ID to check/initialize.</param>
        private bool EnsureServerIsPrepared(Data.Tables.BuildExecution_PlanActions_Extended actionInfo, int serverId)
        {
            Task task;
            // A server not known to InitializeServers is prepared on demand here, and its task is
            // stored so later actions reuse it.
            if (!this.initServerTasks.TryGetValue(serverId, out task))
                this.initServerTasks.Add(serverId, task = Task.Factory.StartNew(() => PrepareServer(serverId, actionInfo.Application_Id)));

            try
            {
                // Wait wraps a preparation failure in AggregateException. A finished task returns
                // at once, so a server is prepared at most once per execution.
                task.Wait();
            }
            catch (AggregateException aggEx)
            {
                var ex = aggEx.InnerException;

                // The server is read again only to name it in the message; FirstOrDefault still
                // allows a message when the row is gone.
                var server = Sd.Environments_GetServer(serverId, 0).Execute().Servers.FirstOrDefault();
                string message;
                if (server != null)
                    message = string.Format("Error preparing server {0} (Id {1}): {2}", server.Server_Name, serverId, ex);
                else
                    message = string.Format("Error preparing server (Id {0}): {1}", serverId, ex);

                Sd.Executions_AppendActionLog(actionInfo.BuildExecution_PlanAction_Id, (int)PlanLogLevels.Error, message).Execute();
                Sd.Executions_CompleteAction(actionInfo.BuildExecution_PlanAction_Id).ExecuteNonQuery();
                return false;
            }

            return true;
        }
        /// <summary>Prepares the server for use within BuildMaster.</summary>
        /// <param name="serverId">ID of the server to prepare.</param>
        /// <param name="applicationId">ID of the application being prepared.</param>
        private static void PrepareServer(int serverId, int applicationId)
        {
            Logger.Debug("Initializing server {0}...", serverId);

            // With action execution disabled, preparation does nothing and the task completes
            // successfully.
            if (ServiceConfig.DisableActionExecution)
            {
                Logger.Debug("DisableActionExecution set; skipping {0}", serverId);
                return;
            }

            try
            {
                // First throws when the server row is missing, which is logged and rethrown below.
                var server = Sd.Environments_GetServer(serverId, 0).Execute().Servers.First();

                if (server.Active_Indicator == "N")
                    throw new InvalidOperationException(string.Format("Server '{0}' (ID: {1}) could not be prepared because is not active. Visit the servers page to restore this server to active state.", server.Server_Name, serverId));

                // create agent!
                using (var agent = Util.Agents.CreateAgentFromId(serverId))
                {
                    // clear BuildMaster deployment folders

                    var ops = agent.GetService<IFileOperationsExecuter>();

                    // Lists the application's default base directory on the agent so its
                    // subfolders can be cleared.
                    GetDirectoryEntryResult result = ops.GetDirectoryEntry(
                        new GetDirectoryEntryCommand
                        {
                            Path = ops.GetDefaultApplicationBaseDirectory(applicationId),
                            IncludeRootPath = true
                        }
                    );

                    // If the listing returns nothing or has no subdirectories, nothing is cleared.
                    if (result != null && result.Entry != null && result.Entry.SubDirectories != null)
                    {
                        foreach (DirectoryEntryInfo subDir in result.Entry.SubDirectories)
                        {
                            // Only subfolders whose names start with "_S", in any case, are
                            // cleared: "_s12" is cleared, "Deploy" is kept. The base directory
                            // itself stays.
                            if (subDir.Name.StartsWith("_S", StringComparison.OrdinalIgnoreCase))
                            {
                                ops.ClearFolder(subDir.Path);
                            }
                        }
                    }
                }

                Logger.Debug("Server {0} initialized", serverId);
            }
            catch (Exception ex)
            {
                // Logging here records the failure even before the task is waited on, and the
                // rethrow faults the task so EnsureServerIsPrepared sees it.
                Logger.Error("Error initializing server {0}: {1}", serverId, ex);
                throw;
            }
        }

        private Data.Tables.BuildExecution_PlanActions_Extended GetNextAction()
        {
            Logger.Debug("[Exec #{0}] Getting next action...", this.ExecutionId);

            // Only the first row is used; an empty result gives null, which ends the ExecutePlan
            // loop.
            var dt = Sd.Executions_GetAndExecuteNextAction(this.ExecutionId).ExecuteDataTable().AsStrongTyped<Data.Tables.BuildExecution_PlanActions_Extended>();
            return dt.FirstOrDefault();
        }

        private static ActionExecuter CreateActionExecuter(ActionBase action, Data.Tables.BuildExecution_PlanActions_Extended actionInfo, IDictionary<string, string> variables)
        {
            // The dual-agent check comes before the agent check, so an action of both types gets
            // the dual-agent executer. An action of neither type gets the plain ActionExecuter.
            var dualAgentAction = action as DualAgentBasedActionBase;
            if (dualAgentAction != null)
                return new DualAgentBasedActionExecuter(dualAgentAction, actionInfo, variables);

            var agentAction = action as AgentBasedActionBase;
            if (agentAction != null)
                return new AgentBasedActionExecuter(agentAction, actionInfo, variables);

            return new ActionExecuter(action, actionInfo, variables);
        }
    }
}
