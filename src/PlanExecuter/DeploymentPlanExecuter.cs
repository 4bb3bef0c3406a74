/*
 * Runs a deployment plan's sequenced sets in order. A set runs either as a single action group on
 * the calling thread or as several groups at once on long-running tasks, and each set's group
 * results are merged into one plan-level result. After a single-group set, the group's OnSuccess
 * or OnFailure target can move the loop to another set. A failure ends the plan unless
 * OnFailureContinue is set or a failure target exists. Group executers that are running sit in one
 * list guarded by one lock, which Cancel, GetPlanStatus and ExecuteGroup all share, so
 * cancellation and status reports work on a consistent view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    /// <summary>
    /// Executes deployment plans.
    /// </summary>
    internal sealed class DeploymentPlanExecuter : DeploymentPlanExecuterBase
    {
        /// <summary>
        /// Set by Cancel and never cleared. It is read and written only under cancelLock, so a
        /// group that registers after cancellation sees the flag and skips.
        /// </summary>
        private bool isCanceled;
        /// <summary>
        /// Guards both isCanceled and currentActionGroups, so checking the flag and changing the
        /// list happen as one step.
        /// </summary>
        private readonly object cancelLock = new object();
        /// <summary>
        /// Holds the executers of groups that are running now; a parallel set can have several
        /// entries at once. Cancel forwards cancellation to them and GetPlanStatus reads their
        /// progress.
        /// </summary>
        private readonly List<ActionGroupExecuter> currentActionGroups = new List<ActionGroupExecuter>();

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentPlanExecuter"/> class.
        /// </summary>
        /// <param name="promotionExecution">Release execution for this plan.</param>
        /// <param name="plan">Plan to execute.</param>
        /// <param name="buildExecutionDeploymentPlanId">Execution ID of the plan.</param>
        /// <param name="lastPlanExecution">Previous plan execution in which this execution is resuming from.</param>
        public DeploymentPlanExecuter(PromotionExecution promotionExecution, DeploymentPlan plan, int buildExecutionDeploymentPlanId, PlanExecutionError lastPlanExecution = null)
        {
            this.PromotionExecution = promotionExecution;
            this.Plan = plan;
            this.BuildExecutionDeploymentPlanId = buildExecutionDeploymentPlanId;
            // A null value means a fresh run; otherwise ExecuteGroup skips or resumes groups based
            // on the recorded group sequence.
            this.LastPlanExecution = lastPlanExecution;
        }

        /// <summary>
        /// Gets the the release execution context associated with the plan execution this is running on behalf of.
        /// </summary>
        public PromotionExecution PromotionExecution { get; private set; }
        /// <summary>
        /// Gets the plan being executed.
        /// </summary>
        public DeploymentPlan Plan { get; private set; }
        /// <summary>
        /// Gets the execution ID of the plan.
        /// </summary>
        public int BuildExecutionDeploymentPlanId { get; private set; }
        /// <summary>
        /// Gets the error details of the previous plan execution in which this execution is running.
        /// </summary>
        public PlanExecutionError LastPlanExecution { get; private set; }
        /// <summary>
        /// Executes the deployment plan.
        /// </summary>
        /// <returns>Execution results.</returns>
        public ExecutionResult<PlanExecutionError> Execute()
        {
            // Any exception thrown from the loop becomes a failure with null details, so the
            // caller receives a result instead of an exception.
            try
            {
                for (int i = 0; i < this.Plan.SequencedSets.Count; i++)
                {
                    var set = this.Plan.SequencedSets[i];
                    // Parallel sets never follow OnSuccess or OnFailure targets, and any failed
                    // group among them ends the plan.
                    if (set.IsParallel)
                    {
                        var parallelGroupResults = this.ExecuteParallel(set.ActionGroups, set.Sequence);
                        var planResult = this.GetPlanResult(set.Sequence, parallelGroupResults);
                        if (!planResult.Succeeded)
                            return planResult;
                    }
                    else
                    {
                        // Only the first action group of a non-parallel set is executed.
                        var result = this.ExecuteGroup(set.ActionGroups[0], set.Sequence);
                        // Wraps the single result in a one-item sequence so GetPlanResult treats
                        // both kinds of set alike.
                        var planResult = this.GetPlanResult(set.Sequence, from r in Enumerable.Repeat(result, 1) select r);
                        if (planResult.Succeeded)
                        {
                            // A no-op success, such as a group skipped on resume or after
                            // cancellation, does not follow the OnSuccess target, so skipped sets
                            // just advance to the next set.
                            if (!planResult.NoOp)
                            {
                                var onSuccessTargetGroupId = set.ActionGroups[0].OnSuccessDeploymentPlanActionGroupId;
                                if (onSuccessTargetGroupId != null)
                                {
                                    // The target is found by group ID across all sets, and the
                                    // first set containing that group is chosen.
                                    var targetSet = this.Plan.SequencedSets.FirstOrDefault(x => x.ActionGroups.Any(g => g.Id == onSuccessTargetGroupId));
                                    if (targetSet == null)
                                    {
                                        // An unknown target ends the plan with a failure at the
                                        // current sequence that carries no action errors.
                                        this.LogError(string.Format("OnSuccess set to invalid target deployment plan action group ID ({0}).", onSuccessTargetGroupId));
                                        return ExecutionResult<PlanExecutionError>.Failure(new PlanExecutionError(this.Plan.Id, set.Sequence, Enumerable.Empty<ActionExecutionError>()));
                                    }
                                    this.LogDebug(string.Format("OnSuccess set to {0}, jumping to sequence {1}...", onSuccessTargetGroupId, targetSet.Sequence));
                                    // Sequence is 1-based and the loop increments i before the
                                    // next pass, so sequence - 2 makes the next iteration run
                                    // index targetSet.Sequence - 1, the target set itself. Example:
                                    // target sequence 5 gives i = 3, then 4, which is the fifth set.
                                    // This relies on SequencedSets being ordered by Sequence with no
                                    // gaps.
                                    i = targetSet.Sequence - 2;
                                }
                            }
                        }
                        else
                        {
                            var onFailureTargetGroupId = set.ActionGroups[0].OnFailureDeploymentPlanActionGroupId;
                            // With neither OnFailureContinue nor a target, the failure ends the
                            // plan. With OnFailureContinue and no target, the loop goes on to the
                            // next set.
                            if (!set.ActionGroups[0].OnFailureContinue && onFailureTargetGroupId == null)
                                return planResult;

                            if (onFailureTargetGroupId != null)
                            {
                                var targetSet = this.Plan.SequencedSets.FirstOrDefault(x => x.ActionGroups.Any(g => g.Id == onFailureTargetGroupId));
                                if (targetSet == null)
                                {
                                    this.LogError(string.Format("OnFailure set to invalid target deployment plan action group ID ({0}).", onFailureTargetGroupId));
                                    return ExecutionResult<PlanExecutionError>.Failure(new PlanExecutionError(this.Plan.Id, set.Sequence, Enumerable.Empty<ActionExecutionError>()));
                                }
                                this.LogDebug(string.Format("OnFailure set to {0}, jumping to sequence {1}...", onFailureTargetGroupId, targetSet.Sequence));
                                // Uses the same sequence - 2 arithmetic as the OnSuccess jump. A
                                // target at this set or an earlier one makes those sets run again.
                                i = targetSet.Sequence - 2;
                            }
                        }
                    }
                }

                // Reached once the loop has passed the last set. The plan result is never marked
                // as a no-op here, even when every group was skipped.
                return ExecutionResult<PlanExecutionError>.Success(false);
            }
            catch (Exception ex)
            {
                this.LogError("Unhandled exception: " + ex);
                return ExecutionResult<PlanExecutionError>.Failure(null);
            }
        }
        /// <summary>
        /// Cancels the plan execution.
        /// </summary>
        public void Cancel()
        {
            // Holding the lock while setting the flag pairs with registration in ExecuteGroup. A
            // group either registers first and is cancelled by the loop below, or registers after
            // and sees the flag.
            lock (this.cancelLock)
            {
                // Later calls return at once, so this method forwards cancellation to each group
                // executer at most once.
                if (this.isCanceled)
                    return;

                this.isCanceled = true;
                foreach (var group in this.currentActionGroups)
                    group.Cancel();
            }
        }
        /// <summary>
        /// Gets the current status of the plan execution.
        /// </summary>
        /// <returns>Status of the plan execution.</returns>
        public Privobex.BuildMaster.Execution.ExecutingDeploymentPlan GetPlanStatus()
        {
            List<ExecutingActionInfo> currentExecutingActions;
            // Takes a snapshot under the lock, reading each executer's current action sequence at
            // that moment, and then works on the copy without holding the lock.
            lock (this.cancelLock)
            {
                // Entries whose group or action sequence is zero or negative are dropped, so they
                // do not count as executing.
                currentExecutingActions = this.currentActionGroups.Select(g => new ExecutingActionInfo(g.ActionGroup.Sequence, g.CurrentActionSequence))
                    .Where(a => a.GroupSequence > 0 && a.ActionSequence > 0)
                    .ToList();
            }

            // Returns null whenever no group reports a positive action sequence.
            if (currentExecutingActions.Count == 0)
                return null;

            // With parallel groups the minimum and maximum sequences bound the running range. For
            // example, if groups 2 and 3 are running, group 1 counts as finished and groups 4 and
            // later as unstarted.
            int minExecutingSequence = currentExecutingActions.Min(g => g.GroupSequence);
            int maxExecutingSequence = currentExecutingActions.Max(g => g.GroupSequence);

            var finishedActionsOtherGroups = this.Plan.PlanActionGroups.Where(g => g.Sequence < minExecutingSequence && g.IsActive).SelectMany(g => g.Actions).Where(a => a.Active_Indicator);
            var unstartedActionsOtherGroups = this.Plan.PlanActionGroups.Where(g => g.Sequence > maxExecutingSequence && g.IsActive).SelectMany(g => g.Actions).Where(a => a.Active_Indicator);

            var executingGroups = new List<ExecutingActionGroup>(currentExecutingActions.Count);
            foreach (var actionStatus in currentExecutingActions)
            {
                // If no action in the group matches the reported sequence, the group is left out
                // of the report.
                var currentAction =
                    this.Plan.PlanActionGroups.Where(g => g.Sequence == actionStatus.GroupSequence).SelectMany(g => g.Actions).FirstOrDefault(a => a.Action_Sequence == actionStatus.ActionSequence);
                if (currentAction != null)
                {
                    // Because the current group's earlier actions are concatenated after the
                    // finished groups' actions, LastOrDefault picks the nearest earlier action in
                    // the same group. When there is none, it falls back to the last active action
                    // of the groups before the minimum running sequence.
                    var previousAction =
                        finishedActionsOtherGroups.Concat(
                            this.Plan.PlanActionGroups.Where(g => g.Sequence == actionStatus.GroupSequence).SelectMany(g => g.Actions)
                                .Where(s => s.Action_Sequence < actionStatus.ActionSequence && (bool)s.Active_Indicator)
                        ).LastOrDefault();
                    // The nearest later active action in the same group comes first. When there is
                    // none, the first active action of the groups after the maximum running
                    // sequence is used.
                    var nextAction =
                        this.Plan.PlanActionGroups.Where(g => g.Sequence == actionStatus.GroupSequence).SelectMany(g => g.Actions)
                            .Where(s => s.Action_Sequence > actionStatus.ActionSequence && (bool)s.Active_Indicator)
                            .Concat(unstartedActionsOtherGroups)
                            .FirstOrDefault();

                    executingGroups.Add(new ExecutingActionGroup(
                        previousAction != null ? new ExecutingAction(previousAction.Action_Configuration) : null,
                        new ExecutingAction(currentAction.Action_Configuration),
                        nextAction != null ? new ExecutingAction(nextAction.Action_Configuration) : null
                        ));
                }
            }

            // Only active actions in active groups count toward the total.
            var allActionsInPlan = this.Plan.PlanActionGroups.Where(g => g.IsActive).SelectMany(g => g.Actions).Where(a => a.Active_Indicator);
            int completionRatio = 0;
            if (allActionsInPlan.Count() > 0)
            {
                // Completed actions are the active actions of active groups before the minimum
                // running sequence, plus, for each running group, its active actions with a lower
                // sequence than the current one.
                var completedActions = this.Plan.PlanActionGroups.Where(g => g.IsActive).Where(g => g.Sequence < minExecutingSequence).SelectMany(g => g.Actions).Where(a => a.Active_Indicator);
                int completedActionCount = completedActions.Count() + currentExecutingActions.Join(this.Plan.PlanActionGroups, s => s.GroupSequence, g => g.Sequence, (s, g) => g.Actions.Count(a => a.Action_Sequence < s.ActionSequence && (bool)a.Active_Indicator)).Sum();
                // For example, 10 actions in total, 4 in finished groups and a running group at
                // action 3 whose actions 1 and 2 are active gives (4 + 2) / 10 * 100 = 60. The
                // integer cast truncates, so 2 of 3 gives 66.
                completionRatio = (int)((double)completedActionCount / allActionsInPlan.Count() * 100);
            }

            return new Privobex.BuildMaster.Execution.ExecutingDeploymentPlan(executingGroups, completionRatio);
        }

        /// <summary>
        /// Begins a group entry for this plan execution with null arguments, then begins an action
        /// entry with zero sequence arguments, and returns that entry's ID.
        /// </summary>
        protected override int CreateBuildExecutionActionLogEntry()
        {
            DB.LegacyExecutions_BeginDeploymentPlanActionGroup(this.BuildExecutionDeploymentPlanId, null, null);
            return DB.LegacyExecutions_BeginAction(this.BuildExecutionDeploymentPlanId, 0, 0, null, 1, null, string.Empty, null).Value;
        }

        /// <summary>
        /// All on an empty sequence is true, so no results yields a no-op success. The whole result
        /// is a no-op only when every group result was one. On failure, only failed results that
        /// carry details are collected.
        /// </summary>
        private ExecutionResult<PlanExecutionError> GetPlanResult(int groupSequence, IEnumerable<ExecutionResult<ActionExecutionError>> actionResults)
        {
            if (actionResults.All(a => a.Succeeded))
                return ExecutionResult<PlanExecutionError>.Success(actionResults.All(a => a.NoOp));
            else
                return ExecutionResult<PlanExecutionError>.Failure(new PlanExecutionError(this.Plan.Id, groupSequence, actionResults.Where(a => !a.Succeeded && a.Details != null).Select(a => a.Details)));
        }
        private ExecutionResult<ActionExecutionError> ExecuteGroup(DeploymentPlanActionGroup group, int planGroupSequence)
        {
            // When resuming, groups in sequences before the failed one already ran, so they are
            // reported as no-op successes without executing.
            if (this.LastPlanExecution != null && planGroupSequence < this.LastPlanExecution.GroupSequence)
                return ExecutionResult<ActionExecutionError>.Success(true);

            ActionExecutionError lastActionExec = null;
            // At the failed sequence, the group must appear among the previous error's actions so
            // that its executer can resume from there. Otherwise the group fails with its ID and
            // zeroed details.
            if (this.LastPlanExecution != null && planGroupSequence == this.LastPlanExecution.GroupSequence)
            {
                lastActionExec = this.LastPlanExecution.Actions.FirstOrDefault(a => a.DeploymentPlanActionGroupId == group.Id);
                if (lastActionExec == null)
                {
                    this.LogError("Cannot reexecute; action group " + group.Id + " not found.");
                    return ExecutionResult<ActionExecutionError>.Failure(new ActionExecutionError(group.Id, 0, null, null, null, null, false));
                }
            }

            // lastActionExec is null on a fresh run or for sequences after the failed one.
            using (var executer = new ActionGroupExecuter(this, group, lastActionExec))
            {
                lock (this.cancelLock)
                {
                    this.currentActionGroups.Add(executer);
                    // A cancelled plan returns a no-op success rather than a failure, so the
                    // calling loop carries on through the remaining sets, each skipping the same
                    // way. The executer leaves the list before the using block disposes it.
                    if (this.isCanceled)
                    {
                        this.currentActionGroups.Remove(executer);
                        return ExecutionResult<ActionExecutionError>.Success(true);
                    }
                }
                try
                {
                    return executer.Execute();
                }
                finally
                {
                    // The finally block removes the executer even when Execute throws, so Cancel
                    // and GetPlanStatus do not see a finished executer.
                    lock (this.cancelLock)
                        this.currentActionGroups.Remove(executer);
                }
            }
        }
        private IEnumerable<ExecutionResult<ActionExecutionError>> ExecuteParallel(IList<DeploymentPlanActionGroup> parallelGroups, int planGroupSequence)
        {
            // A single group runs on the calling thread with no task.
            if (parallelGroups.Count == 1)
                return Enumerable.Repeat(this.ExecuteGroup(parallelGroups[0], planGroupSequence), 1);

            List<Task<ExecutionResult<ActionExecutionError>>> tasks = new List<Task<ExecutionResult<ActionExecutionError>>>(parallelGroups.Count);
            foreach (var group in parallelGroups)
                tasks.Add(Task.Factory.StartNew(() => this.ExecuteGroup(group, planGroupSequence), TaskCreationOptions.LongRunning));

            Task.WaitAll(tasks.ToArray());

            var faultedTasks = from t in tasks
                               where t.IsFaulted
                               select t;

            // When any task faulted, the returned list holds only a failure per faulted task,
            // without the results of the other tasks.
            if (faultedTasks.Any())
            {
                var returnval = new List<ExecutionResult<ActionExecutionError>>();

                foreach (var t in faultedTasks)
                {
                    var exception = t.Exception.InnerException;
                    // Tasks were added in the same order as parallelGroups, so a task's index in
                    // the list identifies its group.
                    var group = parallelGroups[tasks.IndexOf(t)];

                    returnval.Add(ExecutionResult<ActionExecutionError>.Failure(new ActionExecutionError(group.Id, 0, null, null, null, null, false)));
                    this.LogError(string.Format("Unhandled exception executing parallel action group {0} (id #{1}): {2}", group.Name, group.Id, exception));
                }

                return returnval;
            }

            // The query is lazy, and t.Result is read each time it is enumerated. This does not
            // block because every task has already completed.
            return from t in tasks select t.Result;
        }

        /// <summary>
        /// Pairs a group's sequence with its executer's current action sequence for the status
        /// snapshot in GetPlanStatus.
        /// </summary>
        private struct ExecutingActionInfo
        {
            private int groupSequence;
            private int actionSequence;

            public ExecutingActionInfo(int groupSequence, int actionSequence)
            {
                this.groupSequence = groupSequence;
                this.actionSequence = actionSequence;
            }
            public int GroupSequence { get { return this.groupSequence; } }
            public int ActionSequence { get { return this.actionSequence; } }
        }
    }
}
