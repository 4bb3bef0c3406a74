/*
 * Builds the executer for one pipeline stage target execution. CreateAsync loads the application,
 * release and deployment variables, and the constructor keeps them alongside the execution row;
 * most overrides read straight from that row. When the engine asks for a server, role or directory
 * context, GetExternalContextAsync returns a changed copy of the current
 * BuildMasterExecutionContext. TryGetGlobalVariableAsync answers variables the script has not set
 * by cascading through the stored deployment variables and this execution's build, release and
 * stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    /// <summary>
    /// Executes the plan of one pipeline stage target for a build, in the target's environment. Server, role
    /// and directory contexts can be set; variables cascade from the execution's deployment variables to the
    /// build's values.
    /// </summary>
    internal sealed class DeploymentPlanExecuter : BuildMasterExecuter
    {
        /// <summary>
        /// Null when no application with the execution's id was found, which is why the name
        /// overrides use ?. below.
        /// </summary>
        private readonly Applications_Extended application;
        /// <summary>
        /// Null when the release lookup found nothing; only ReleaseName depends on it.
        /// </summary>
        private readonly Releases_Slim release;
        /// <summary>
        /// Loaded once at creation, so later changes to the stored deployment variables are not
        /// seen by this execution.
        /// </summary>
        private readonly List<BuildMasterVariable> deploymentVariables;

        private DeploymentPlanExecuter(ScopedStatementBlock plan, PipelineStageTargetExecutions_Extended execution, Applications_Extended application, Releases_Slim release, List<BuildMasterVariable> deploymentVariables)
            : base(plan)
        {
            this.Execution = execution;
            this.application = application;
            this.release = release;
            this.deploymentVariables = deploymentVariables;
        }

        /// <summary>
        /// The target execution row; the id, number and name overrides below read from it directly.
        /// </summary>
        public PipelineStageTargetExecutions_Extended Execution { get; }

        public override int? ApplicationId => this.Execution.Application_Id;
        public override int? ApplicationGroupId => this.application?.ApplicationGroup_Id;
        public override string ApplicationName => this.application?.Application_Name;
        public override int? ReleaseId => this.Execution.Release_Id;
        public override string ReleaseNumber => this.Execution.Release_Number;
        public override string ReleaseName => this.release?.Release_Name;
        public override int? BuildId => this.Execution.Build_Id;
        public override string BuildNumber => this.Execution.Build_Number;
        public override int? EnvironmentId => this.Execution.Environment_Id;
        public override string EnvironmentName => this.Execution.Environment_Name;
        public override int ExecutionId => this.Execution.Execution_Id;
        public override int? PromotionId => this.Execution.Promotion_Id;
        public override RaftItemId PipelineId => RaftItemId.TryParse(RaftItemType.Pipeline, this.Execution.Application_Id, this.Execution.Pipeline_Name);
        public override string PipelineStageName => this.Execution.PipelineStage_Name;

        /// <summary>
        /// Loads what the execution row does not carry: the application, the release and the execution's
        /// deployment variables.
        /// </summary>
        public static async Task<DeploymentPlanExecuter> CreateAsync(PipelineStageTargetExecutions_Extended execution, ScopedStatementBlock plan)
        {
            // Disposes the data context once the three lookups are done; the application list
            // comes from a static call, not from this context.
            using (var db = new DB.Context(false))
            {
                var application = DB.Applications_GetApplications().FirstOrDefault(a => a.Application_Id == execution.Application_Id);
                // A release id on the row takes precedence; otherwise the release is found by
                // application and release number.
                var release = execution.Release_Id != null
                    ? await db.Releases_GetReleaseSlimByIdAsync(execution.Release_Id)
                    : await db.Releases_GetReleaseSlimAsync(execution.Application_Id, execution.Release_Number);
                var variables = (await db.Variables_GetDeploymentVariablesAsync(execution.Execution_Id)).Select(v => new BuildMasterVariable(v)).ToList();
                return new DeploymentPlanExecuter(plan, execution, application, release, variables);
            }
        }

        /// <summary>
        /// Assumes the current external context is a BuildMasterExecutionContext, so the cast
        /// throws for any other type.
        /// </summary>
        public override async Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext)
        {
            var context = (BuildMasterExecutionContext)currentContext.ExternalContext;

            // Context type names match ignoring case.
            if (string.Equals(contextType, "server", StringComparison.OrdinalIgnoreCase))
            {
                ServerInfo server;
                try
                {
                    // The log scope is passed only when it is a ScopedLogger; otherwise the
                    // as-cast gives null.
                    server = await this.GetServerAsync(contextValue, currentContext.CancellationToken, currentContext.LogScope as ScopedLogger);
                }
                catch (Exception ex)
                {
                    // Any error while opening the server becomes an execution failure whose
                    // message holds the full exception text.
                    throw new ExecutionFailureException($"Unable to initialize server {contextValue}: {ex}");
                }

                if (server == null)
                    throw new ExecutionFailureException("Could not resolve server " + contextValue);

                // The returned copy has no directory, so a directory set earlier does not carry
                // over to this server.
                return context.WithServer(server);
            }
            else if (string.Equals(contextType, "role", StringComparison.OrdinalIgnoreCase))
            {
                // Role names match case-insensitively, as the target's role names do.
                using (var db = new DB.Context(false))
                {
                    var role = db.ServerRoles_GetServerRoles().FirstOrDefault(r => string.Equals(r.ServerRole_Name, contextValue, StringComparison.OrdinalIgnoreCase));
                    if (role == null)
                        throw new ExecutionFailureException("Could not resolve server role " + contextValue);

                    // The context keeps the role's stored name, not the text as written.
                    return context.WithRole(role.ServerRole_Id, role.ServerRole_Name);
                }
            }
            else if (string.Equals(contextType, "directory", StringComparison.OrdinalIgnoreCase))
            {
                // A directory is combined with one already set, so nested directory blocks build
                // on each other.
                return context.WithDirectory(contextValue);
            }
            else
            {
                // Any context type other than server, role or directory fails the execution.
                throw new ExecutionFailureException(true, "Invalid context: " + contextType);
            }
        }

        public override Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context)
        {
            // The lookup context pairs the current script context with this execution's build,
            // release and stage.
            var simpleContext = new SimpleBuildMasterContext((BuildMasterExecutionContext)context.ExternalContext, this.BuildId, this.ReleaseId, pipelineStageName: this.PipelineStageName);
            // The cascaded lookup is already complete, so it is returned as a finished task.
            return Task.FromResult(BuildMasterVariable.GetCascadedVariable(variableName.Name, simpleContext, null, this.deploymentVariables, true, true));
        }
    }
}
