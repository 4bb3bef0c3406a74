// Stand-in for the outside extension SDK (Privobex.BuildMaster.Extensibility): the context an extension runs in.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>
    /// What an extension may know about where it runs: application, release, build, stage, server and execution.
    /// </summary>
    public interface IBuildMasterContext
    {
        int? ApplicationGroupId { get; }
        int? ApplicationId { get; }
        int? DeployableId { get; }
        int? ExecutionId { get; }
        int? EnvironmentId { get; }
        int? ServerId { get; }
        int? ServerRoleId { get; }
        int? PromotionId { get; }
        int? ProjectId { get; }
        int? BuildId { get; }
        int? ReleaseId { get; }
        string ReleaseNumber { get; }
        string BuildNumber { get; }
        string PipelineStageName { get; }
        RaftItemId PipelineId { get; }
        CancellationToken CancellationToken { get; }
    }

    /// <summary>
    /// A context holding plain values, given by position or name, or copied from another context.
    /// </summary>
    [Serializable]
    public class SimpleBuildMasterContext : IBuildMasterContext
    {
        public SimpleBuildMasterContext(int? applicationGroupId = null, int? applicationId = null, int? deployableId = null, int? environmentId = null, int? executionId = null, int? serverId = null, int? serverRoleId = null, int? promotionId = null, int? buildId = null, int? releaseId = null, string releaseNumber = null, string buildNumber = null, string pipelineStageName = null)
        {
            this.ApplicationGroupId = applicationGroupId;
            this.ApplicationId = applicationId;
            this.DeployableId = deployableId;
            this.EnvironmentId = environmentId;
            this.ExecutionId = executionId;
            this.ServerId = serverId;
            this.ServerRoleId = serverRoleId;
            this.PromotionId = promotionId;
            this.BuildId = buildId;
            this.ReleaseId = releaseId;
            this.ReleaseNumber = releaseNumber;
            this.BuildNumber = buildNumber;
            this.PipelineStageName = pipelineStageName;
        }

        /// <summary>Copies <paramref name="context"/>; each non-null argument replaces the copied value.</summary>
        public SimpleBuildMasterContext(IBuildMasterContext context, int? buildId = null, int? releaseId = null, string buildNumber = null, string pipelineStageName = null)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            this.ApplicationGroupId = context.ApplicationGroupId;
            this.ApplicationId = context.ApplicationId;
            this.DeployableId = context.DeployableId;
            this.EnvironmentId = context.EnvironmentId;
            this.ExecutionId = context.ExecutionId;
            this.ServerId = context.ServerId;
            this.ServerRoleId = context.ServerRoleId;
            this.PromotionId = context.PromotionId;
            this.ProjectId = context.ProjectId;
            this.BuildId = buildId ?? context.BuildId;
            this.ReleaseId = releaseId ?? context.ReleaseId;
            this.ReleaseNumber = context.ReleaseNumber;
            this.BuildNumber = buildNumber ?? context.BuildNumber;
            this.PipelineStageName = pipelineStageName ?? context.PipelineStageName;
            this.PipelineId = context.PipelineId;
            this.CancellationToken = context.CancellationToken;
        }

        public int? ApplicationGroupId { get; set; }
        public int? ApplicationId { get; set; }
        public int? DeployableId { get; set; }
        public int? ExecutionId { get; set; }
        public int? EnvironmentId { get; set; }
        public int? ServerId { get; set; }
        public int? ServerRoleId { get; set; }
        public int? PromotionId { get; set; }
        public int? ProjectId { get; set; }
        public int? BuildId { get; set; }
        public int? ReleaseId { get; set; }
        public string ReleaseNumber { get; set; }
        public string BuildNumber { get; set; }
        public string PipelineStageName { get; set; }
        [field: NonSerialized]
        public RaftItemId PipelineId { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>
    /// Resolves variables in a context: the given variables first, then the context's own values (ApplicationId,
    /// ReleaseNumber, BuildNumber, PipelineStageName and the other ids).
    /// </summary>
    public sealed class BuildMasterVariableEvaluationContext : IVariableEvaluationContext
    {
        private readonly IBuildMasterContext context;
        private readonly IEnumerable<BuildMasterVariable> variables;

        public BuildMasterVariableEvaluationContext(IBuildMasterContext context, IEnumerable<BuildMasterVariable> variables = null)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            this.variables = variables;
        }

        public ValueTask<RuntimeValue> TryGetVariableValueAsync(RuntimeVariableName name)
        {
            var variable = BuildMasterVariable.GetCascadedVariable(name.Name, this.context, this.variables, null, true, true);
            return new ValueTask<RuntimeValue>(variable?.GetValue());
        }
    }
}

namespace Privobex.Extensibility
{
    /// <summary>Marks a persisted property whose value is used as written, without variable expansion.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DisableVariableExpansionAttribute : Attribute
    {
    }
}
