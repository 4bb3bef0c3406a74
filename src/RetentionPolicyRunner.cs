/*
 * Queues retention policies fetched from the database and runs them one at a time as subtasks. On
 * each timed run, RunAsync loads the policies and hands them to EnqueuePolicies, which starts the
 * first eligible one and queues the rest. When a policy finishes, the finally block in
 * ExecutePolicyAsync dequeues and starts the next one, so the queue drains as a chain of subtasks.
 * The queue and the anyRunning flag are shared state, and every read or change of them happens
 * under a lock on the queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.RetentionPolicies;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Retention Policy Dispatcher")]
    [Description("Runs retention policies.")]
    internal sealed class RetentionPolicyRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Policies waiting for the current subtask to end; an id is held here at most once because
        /// EnqueuePolicies checks for it before adding.
        /// </summary>
        private readonly Queue<RetentionPolicies_Extended> queuedPolicies = new Queue<RetentionPolicies_Extended>();
        /// <summary>
        /// True from the moment a subtask is started until one finishes with nothing left queued;
        /// while it is true, newly found policies go into the queue instead of starting.
        /// </summary>
        private bool anyRunning;

        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(10);
        public override TimeSpan StartupDelay => TimeSpan.FromMinutes(1);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            var policies = await new Data.DB.Context().RetentionPolicies_GetRetentionPoliciesAsync(false);
            if (policies.Count == 0)
                this.LogDebug("No retention policies to run.");

            // An empty list still reaches EnqueuePolicies, where the loop does nothing.
            EnqueuePolicies(policies);
        }

        private void EnqueuePolicies(IEnumerable<RetentionPolicies_Extended> policies)
        {
            lock (this.queuedPolicies)
            {
                foreach (var policy in policies)
                {
                    // A policy already running or queued is skipped; the rest of the list goes on.
                    if (this.IsSubtaskRunning(policy.RetentionPolicy_Id))
                        continue;

                    if (this.queuedPolicies.Any(entry => entry.RetentionPolicy_Id == policy.RetentionPolicy_Id))
                        continue;

                    // Once the first policy in a pass sets anyRunning, every later one is queued:
                    // for policies A, B and C with nothing running, A starts and B and C wait; on
                    // the next tick, with A still running, B and C are skipped as already queued.
                    if (this.anyRunning)
                    {
                        this.queuedPolicies.Enqueue(policy);
                        continue;
                    }

                    this.anyRunning = true;
                    this.StartSubtask(policy.RetentionPolicy_Id, context => this.ExecutePolicyAsync(context, policy), policy.GetFriendlyName());
                }
            }
        }

        private async Task ExecutePolicyAsync(TaskRunnerSubtask<int> context, RetentionPolicies_Extended policy)
        {
            try
            {
                var policyRunner = Retention.RetentionPolicyBase.CreateRetentionPolicy(policy);
                policyRunner.MessageLogged += (s, e) => context.Log(e.Level, e.Message, e.Details);

                if (await policyRunner.ShouldRunAsync())
                {
                    int executionId = (await new Data.DB.Context().Executions_CreateRetentionPolicyExecutionAsync(policy.RetentionPolicy_Id, false).ConfigureAwait(false)).Value;
                    policyRunner.LogDebug($"Created retention policy execution (ID={executionId}).");
                }
                else
                {
                    context.LogDebug($"Retention policy (ID={policy.RetentionPolicy_Id}) will not purge.");
                }
            }
            catch (Exception ex)
            {
                context.LogError($"Error executing retention policy (ID={policy.RetentionPolicy_Id}): {ex.Message}");
            }
            finally
            {
                // Runs whether the policy succeeded, threw or chose not to purge, so one failing
                // policy does not stop the queued ones from starting.
                lock (this.queuedPolicies)
                {
                    if (this.queuedPolicies.Count > 0)
                    {
                        this.anyRunning = true;
                        var next = this.queuedPolicies.Dequeue();
                        this.StartSubtask(next.RetentionPolicy_Id, c => this.ExecutePolicyAsync(c, next), next.GetFriendlyName());
                    }
                    else
                    {
                        this.anyRunning = false;
                    }
                }
            }
        }
    }
}
