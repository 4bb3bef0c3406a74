/*
 * Finds promotions scheduled as of the current UTC time, promotes each build that may be promoted,
 * and creates a deployment execution for it. Each promotion is handled on its own: a failed check
 * or a caught exception is logged and the loop moves on to the next one. When at least one
 * execution was created, the execution dispatcher is started once at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Pipelines;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Scheduled Promotion Dispatcher")]
    [Description("Promotes builds that have been scheduled.")]
    internal sealed class ScheduledPromotionRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromMinutes(2);

        public static void Run() => WebUtil.RunExecuter("Scheduled Promotion Dispatcher");

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            bool executionsWereCreated = false;

            this.LogDebug("Checking for scheduled promotions...");
            var promotions = await new Data.DB.Context().Promotions_GetScheduledAsync(null, null, null, null, DateTime.UtcNow);
            if (promotions.Count == 0)
            {
                this.LogDebug("No scheduled promotions found.");
                return;
            }

            foreach (var promotion in promotions)
            {
                // Builds a label used only in log messages; for example, values App, 1.2, 5 and
                // Prod give "App:1.2:5:Prod".
                string fullBuildNumber = string.Join(":", promotion.Application_Name, promotion.Release_Number, promotion.Build_Number, promotion.PipelineStage_Name);
                this.LogDebug($"Validating scheduled promotion to {fullBuildNumber}...");

                var build = new BuildModel(promotion.Build_Id);
                string message;
                if (!build.CanPromote(promotion.PipelineStage_Name, out message))
                {
                    this.LogDebug($"Cannot promote to {fullBuildNumber}: {message}");
                    continue;
                }

                int promotionId = await build.PromoteBuildAsync(promotion.PipelineStage_Name);

                this.LogDebug($"Promoted {fullBuildNumber} (Promotion ID={promotionId}); initiating execution...");
                // The build has already been promoted by the time this runs; a stage missing from
                // the pipeline only skips creating the execution.
                if (build.Pipeline?.Stages?.TryGetStage(promotion.PipelineStage_Name) == null)
                {
                    this.LogError($"Pipeline stage {promotion.PipelineStage_Name} is not valid.");
                    continue;
                }

                try
                {
                    Dictionary<string, string> variables = null;
                    if (!string.IsNullOrWhiteSpace(promotion.Variables_Xml))
                    {
                        // Each Variable element's Name and Value attributes become one entry; a
                        // malformed document, a repeated Name or a missing Name throws, the catch
                        // below logs it, and that promotion gets no execution.
                        variables = XElement.Parse(promotion.Variables_Xml).Descendants("Variable").ToDictionary(e => (string)e.Attribute("Name"), e => (string)e.Attribute("Value"));
                    }

                    int executionId = await build.DeployBuildAsync(promotionId, variables);
                    this.LogDebug($"Created execution (ID={executionId}) for promotion (ID={fullBuildNumber}).");

                    executionsWereCreated = true;
                }
                catch (Exception ex)
                {
                    this.LogError($"Could not create execution for promotion (ID={fullBuildNumber}): {ex.Message}");
                }
            }

            // One dispatcher start covers all executions created in this pass.
            if (executionsWereCreated)
                ExecutionDispatcherRunner.Run();
        }
    }
}
