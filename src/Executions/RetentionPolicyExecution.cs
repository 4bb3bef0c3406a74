/*
 * Runs one retention policy purge as an active execution, built from its database rows, including
 * the simulation flag. ExecuteAsync first waits on a semaphore shared by every instance, so purges
 * run one at a time, and GetStatus reports that wait. Policy messages go into a child log scope,
 * and purge failures are logged, not thrown. One token source cancels either the wait or the
 * purge, and the execution row is completed in every outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.RetentionPolicies;
using Privobex.BuildMaster.Windows.ServiceApplication.Retention;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class RetentionPolicyExecution : ActiveExecution
    {
        /// <summary>
        /// Static with a count of one, so across all instances only one purge holds it at a time.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        private readonly RetentionPolicyBase policy;
        private readonly int executionId;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Volatile because GetStatus may read it on a different thread from the one ExecuteAsync
        /// sets it on.
        /// </summary>
        private volatile bool running;

        public RetentionPolicyExecution(RetentionPolicyExecutions retentionPolicyExecution, RetentionPolicies_Extended dbPolicy)
        {
            this.policy = RetentionPolicyBase.CreateRetentionPolicy(dbPolicy);
            this.policy.Simulation = retentionPolicyExecution.Simulation_Indicator;
            this.executionId = retentionPolicyExecution.Execution_Id;

            this.Description = dbPolicy.GetFriendlyName();
        }

        public override string Description { get; }

        public override void Cancel()
        {
            this.cts.Cancel();
        }

        public override ActiveExecutionStatus GetStatus()
        {
            return new ActiveExecutionStatus(new OperationStatus(!this.running ? "Waiting for another retention policy to finish running..." : null));
        }

        public override async Task ExecuteAsync()
        {
            try
            {
                // A cancel during the wait throws here before acquiring, skipping the Release
                // below but still reaching the completion step.
                await semaphore.WaitAsync(this.cts.Token);
                this.running = true;

                try
                {
                    using (var logger = ScopedExecutionLog.Create(this.executionId))
                    using (var policyLog = logger.CreateChildScope(this.policy.Policy.GetFriendlyName()))
                    {
                        this.policy.MessageLogged += (s, e) => policyLog.Log(e);

                        try
                        {
                            if (this.policy.Simulation)
                                policyLog.LogInformation("This is a simulated purge; no data will be deleted.");

                            await this.policy.PurgeAsync(this.cts.Token);
                        }
                        catch (Exception ex)
                        {
                            // Logging instead of rethrowing lets the release and completion steps
                            // run as usual.
                            policyLog.LogError("Unhandled exception: " + ex.ToString());
                        }
                        finally
                        {
                            // Runs even after a failure, so the logs are completed before the
                            // execution row is closed.
                            await logger.CompleteAllAsync();
                        }
                    }
                }
                finally
                {
                    semaphore.Release();
                }
            }
            finally
            {
                await new Context().Executions_CompleteExecutionAsync(this.executionId);
            }
        }
    }
}
