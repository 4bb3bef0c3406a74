/*
 * Finds the named application, picks one of its active releases, and creates a build there with
 * the operation's variables stored as the build's own. It then promotes that build to the first
 * stage of its pipeline and deploys it. A lookup that fails logs an error and returns without
 * throwing, so later steps never run. The dispatcher is asked to run once the deployment is
 * queued. With Wait, the shared polling helper on DeployTargetOperation watches the new execution
 * until it completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.Operations
{
    /// <summary>
    /// BuildMaster::Create-Build, run by a build trigger without a plan: creates a build of the application's newest
    /// active release (or of the release numbered) with the variables as its own, promotes it to the first stage of
    /// its pipeline and queues that deployment; with Wait, waits for it and fails when it fails.
    /// </summary>
    internal sealed class CreateBuildOperation : Operation, IExecutingOperation
    {
        /// <summary>
        /// Matched against application names ignoring case.
        /// </summary>
        public string Application { get; set; }
        /// <summary>
        /// "all" (any case) means the newest active release; any other value must equal a release
        /// number exactly.
        /// </summary>
        public string ReleaseNumber { get; set; }
        public bool Wait { get; set; }
        public RuntimeValue Variables { get; set; }

        /// <summary>
        /// Logs an error and returns when no application, release or pipeline stage is found.
        /// </summary>
        public async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var application = DB.Applications_GetApplications().FirstOrDefault(a => string.Equals(a.Application_Name, this.Application, StringComparison.OrdinalIgnoreCase));
            if (application == null)
            {
                this.LogError($"Application {this.Application} not found.");
                return;
            }

            var db = new DB.Context(false);
            // For example, with active releases 1.0 (sequence 3) and 1.1 (sequence 5), "all" keeps
            // both and the descending sort picks 1.1, while "1.0" keeps only 1.0.
            bool anyRelease = string.Equals(this.ReleaseNumber, "all", StringComparison.OrdinalIgnoreCase);
            var release = (await db.Releases_GetReleasesSlimAsync(application.Application_Id, ReleaseStatus.Active))
                .Where(r => anyRelease || r.Release_Number == this.ReleaseNumber)
                .OrderByDescending(r => r.Release_Sequence)
                .FirstOrDefault();
            if (release == null)
            {
                // For "all" the release number is left out of the message, since no single number
                // was asked for.
                this.LogError($"{application.Application_Name} has no active release{(anyRelease ? "" : " " + this.ReleaseNumber)}.");
                return;
            }

            // Each value is stored in its processed string form, as the trigger's own variables are.
            var variables = (this.Variables?.AsDictionary() ?? new Dictionary<string, RuntimeValue>()).Select(v =>
            {
                using var writer = new StringWriter();
                ProcessedString.FromRuntimeValue(v.Value).Write(writer);
                // Map and vector values keep their kind and every other kind is stored as scalar;
                // the text is stored as UTF-8 bytes.
                return new VariableValues
                {
                    Variable_Name = v.Key,
                    ValueType_Code = v.Value.ValueType == RuntimeValueType.Map ? VariableValueType.Map : v.Value.ValueType == RuntimeValueType.Vector ? VariableValueType.Vector : VariableValueType.Scalar,
                    Variable_Value = PrivobexLib.UTF8Encoding.GetBytes(writer.ToString())
                };
            }).ToList();
            // The build already exists from here on, so a later failure leaves it in place.
            int buildId = DB.Builds_CreateBuild(release.Release_Id, variables);
            var buildNumber = (await db.Builds_GetBuildSlimByIdAsync(buildId)).Build_Number;

            var build = new BuildModel(buildId);
            // Pipeline may be null, which is handled the same as a pipeline with no stages.
            var stage = build.Pipeline?.Stages.FirstOrDefault();
            if (stage == null)
            {
                this.LogError($"Build {buildNumber} of {application.Application_Name} {release.Release_Number} was created, but its pipeline has no stage to deploy it to.");
                return;
            }

            // The result of the promotion is passed to the deployment, which returns the id of the
            // queued execution.
            int executionId = await build.DeployBuildAsync(await build.PromoteBuildAsync(stage.Name), null);
            this.LogInformation($"Build {buildNumber} of {application.Application_Name} {release.Release_Number} created and promoted to {stage.Name} (execution {executionId}).");
            ExecutionDispatcherRunner.Run();

            // Without Wait the operation ends once the deployment is queued. Only an Error status
            // is logged as a failure; cancellation surfaces as an exception from the polling
            // delay.
            if (this.Wait && await DeployTargetOperation.WaitForExecutionAsync(executionId, context.CancellationToken) == ExecutionStatus.Error)
                this.LogError($"The deployment of build {buildNumber} to {stage.Name} failed.");
        }
    }
}
