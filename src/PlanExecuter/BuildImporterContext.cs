/*
 * Gives build importers the context of a build execution, reading application, release, build,
 * execution, environment and promotion values from the execution record, while the caller supplies
 * server and deployable. Server role and project are always null, and the cancellation token is
 * default, so it never signals cancellation.
 */
using System;
using System.Threading;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.BuildImporters;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    internal sealed class BuildImporterContext : IBuildImporterContext
    {
        private BuildExecutions_Extended execution;

        public BuildImporterContext(BuildExecutions_Extended execution, int? serverId, int? deployableId)
        {
            this.execution = execution;
            this.ServerId = serverId;
            this.DeployableId = deployableId;
        }

        public int? ApplicationGroupId => this.execution.ApplicationGroup_Id;
        public int ApplicationId => this.execution.Application_Id;
        /// <summary>
        /// Exposes the non-nullable application id in the nullable form the generic context
        /// interface declares.
        /// </summary>
        int? Extensibility.IGenericBuildMasterContext.ApplicationId => this.ApplicationId;
        public string ReleaseNumber => this.execution.Release_Number;
        public string BuildNumber => this.execution.Build_Number;
        public int? DeployableId { get; }
        public int? ExecutionId => this.execution.Execution_Id;
        public int? EnvironmentId => this.execution.Environment_Id;
        public int? ServerId { get; }
        public int? ServerRoleId => null;
        public int? PromotionId => this.execution.Promotion_Id;
        public int? ProjectId => null;
        public CancellationToken CancellationToken => default;
    }
}
