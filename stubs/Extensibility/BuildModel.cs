// Stand-in for the outside build data model (Privobex.BuildMaster.DataModels.BuildModel): a build's pipeline, promotion rules and deployment, over the data store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.DataModels
{
    public sealed class BuildModel
    {
        private readonly Lazy<Pipeline> pipeline;

        public BuildModel(int buildId)
        {
            this.Build = new DB.Context(false).Builds_GetBuildSlimByIdAsync(buildId).GetAwaiter().GetResult()
                ?? throw new ArgumentException($"Build {buildId} does not exist.", nameof(buildId));
            this.pipeline = new Lazy<Pipeline>(() =>
            {
                var id = RaftItemId.TryParse(RaftItemType.Pipeline, this.Build.Application_Id, this.Build.Pipeline_Name);
                return id == null ? null : PipelineCache.GetPipeline(id).Pipeline;
            });
        }

        private Builds_Slim Build { get; }
        /// <summary>The build's pipeline from the raft, or null when it has none or it cannot be loaded.</summary>
        public Pipeline Pipeline => this.pipeline.Value;

        /// <summary>
        /// A build can be promoted to a stage of its pipeline when it is active, has no pending or completed promotion to
        /// that stage, and (for any stage but the first) has a completed promotion to the stage before it.
        /// </summary>
        public bool CanPromote(string pipelineStageName, out string message)
        {
            if (!string.Equals(this.Build.BuildStatus_Code, BuildStatus.Active, StringComparison.OrdinalIgnoreCase))
            {
                message = $"Build {this.Build.Build_Number} is {this.Build.BuildStatus_Code ?? "not active"}.";
                return false;
            }

            if (this.Pipeline == null)
            {
                message = string.IsNullOrEmpty(this.Build.Pipeline_Name) ? $"Build {this.Build.Build_Number} has no pipeline." : $"Pipeline {this.Build.Pipeline_Name} could not be loaded.";
                return false;
            }

            var stage = this.Pipeline.TryGetStage(pipelineStageName);
            if (stage == null)
            {
                message = $"Stage {pipelineStageName} is not in pipeline {this.Pipeline.Name}.";
                return false;
            }

            var promotions = this.GetPromotions();
            if (promotions.Any(p => string.Equals(p.PipelineStage_Name, stage.Name, StringComparison.OrdinalIgnoreCase) && p.PromotionStatus_Name != PromotionStatus.Failed))
            {
                message = $"Build {this.Build.Build_Number} is already promoted to {stage.Name}.";
                return false;
            }

            int index = this.Pipeline.Stages.IndexOf(stage);
            if (index > 0)
            {
                var previous = this.Pipeline.Stages[index - 1];
                if (!promotions.Any(p => string.Equals(p.PipelineStage_Name, previous.Name, StringComparison.OrdinalIgnoreCase) && p.PromotionStatus_Name == PromotionStatus.Completed))
                {
                    message = $"Build {this.Build.Build_Number} has not completed stage {previous.Name}.";
                    return false;
                }
            }

            message = null;
            return true;
        }

        /// <summary>Records a pending promotion to the stage and drops the build's scheduled promotion to it; returns the promotion id.</summary>
        public async Task<int> PromoteBuildAsync(string pipelineStageName) => DB.Builds_PromoteBuild(this.Build.Build_Id, pipelineStageName);

        /// <summary>Queues the pipeline-stage execution of the promotion with the given variables; returns its id.</summary>
        public async Task<int> DeployBuildAsync(int promotionId, Dictionary<string, string> variables)
        {
            using (var db = new DB.Context())
            {
                db.BeginTransaction();
                int executionId = DB.Executions_CreatePipelineStageExecution(db, promotionId);
                foreach (var v in variables ?? new Dictionary<string, string>())
                    await db.Variables_CreateDeploymentVariableAsync(executionId, v.Key, VariableValueType.Scalar, PrivobexLib.UTF8Encoding.GetBytes(v.Value ?? string.Empty), false, false);
                db.CommitTransaction();
                return executionId;
            }
        }

        private List<BuildPromotions_Extended> GetPromotions() => new DB.Context(false).Builds_GetPromotionsAsync(this.Build.Application_Id, this.Build.Release_Number, this.Build.Build_Number).GetAwaiter().GetResult().Where(p => p.Build_Id == this.Build.Build_Id).ToList();
    }
}
