/*
 * Runs one stage of a pipeline for a recorded stage deployment execution, taking identity values
 * such as application, release, build and promotion from that execution record. Create finds the
 * named stage in the pipeline and turns it into a statement block with BuildOtterScript, returning
 * null when anything is missing. CreateNested makes a child executer that shares the same
 * execution record but runs a different plan under the caller's log scope and context. A nested
 * caller can hand in extra variables through INestedExecution, which then shadow the cascaded
 * global lookup, and can poll progress from the active execution's operation status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Tokenizer;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed partial class PipelineStageExecuter : BuildMasterExecuter, INestedExecution
    {
        /// <summary>
        /// Null until INestedExecution.SetAdditionalVariables is called; the caller's dictionary is
        /// stored by reference.
        /// </summary>
        private Dictionary<RuntimeVariableName, IRuntimeVariable> nestedVariables;

        private PipelineStageExecuter(ScopedStatementBlock plan, PipelineStageDeploymentExecutions_Extended exec, ActiveNamedScope rootLogScope = null, BuildMasterExecutionContext rootContext = null)
            : base(plan, rootLogScope, rootContext)
        {
            this.Execution = exec;
        }

        public override int? ApplicationId => this.Execution.Application_Id;
        public override int? ApplicationGroupId => this.Execution.ApplicationGroup_Id;
        public override string ApplicationName => this.Execution.Application_Name;
        public override int? ReleaseId => this.Execution.Release_Id;
        public override int? BuildId => this.Execution.Build_Id;
        /// <summary>
        /// Environment identity is never taken from the execution record, so both environment
        /// values are always null here.
        /// </summary>
        public override int? EnvironmentId => null;
        public override string EnvironmentName => null;
        public override int ExecutionId => this.Execution.Execution_Id;
        public override int? PromotionId => this.Execution.Promotion_Id;
        public override RaftItemId PipelineId => RaftItemId.TryParse(RaftItemType.Pipeline, this.Execution.Application_Id, this.Execution.Pipeline_Name);
        public override string PipelineStageName => this.Execution.PipelineStage_Name;

        public PipelineStageDeploymentExecutions_Extended Execution { get; }

        public override string ReleaseNumber => this.Execution.Release_Number;
        public override string ReleaseName => this.Execution.Release_Name;
        public override string BuildNumber => this.Execution.Build_Number;

        public static PipelineStageExecuter Create(PipelineStageDeploymentExecutions_Extended execution, Pipeline pipeline, ILogSink log)
        {
            // An empty stage name, an unknown stage or a null compiled block each yield null
            // instead of an exception, so callers must check the result.
            if (string.IsNullOrEmpty(execution.PipelineStage_Name))
            {
                log.LogError("Pipeline stage name is not specified.");
                return null;
            }

            // Stage names match ignoring case: an execution stage of 'qa' finds a pipeline stage
            // named 'QA'.
            var targetStage = pipeline.Stages.FirstOrDefault(s => string.Equals(s.Name, execution.PipelineStage_Name, StringComparison.OrdinalIgnoreCase));
            if (targetStage == null)
            {
                log.LogError("Stage \"" + execution.PipelineStage_Name + "\" not found in \"" + execution.Pipeline_Name + "\" pipeline.");
                return null;
            }

            var processedBlock = BuildOtterScript(targetStage, log);

            if (processedBlock == null)
                return null;

            return new PipelineStageExecuter(processedBlock, execution);
        }
        public PipelineStageExecuter CreateNested(ScopedStatementBlock plan, BuildMasterExecutionContext context)
        {
            if (plan == null)
                throw new ArgumentNullException(nameof(plan));

            // The child reuses this execution record, so it reports the same application, release
            // and build, but starts from the caller's current log scope and context.
            return new PipelineStageExecuter(plan, this.Execution, context.CurrentLogScope, context);
        }
        public override async Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext)
        {
            var context = (BuildMasterExecutionContext)currentContext.ExternalContext;

            if (string.Equals(contextType, "server", StringComparison.OrdinalIgnoreCase))
            {
                ServerInfo server;

                try
                {
                    server = await this.GetServerAsync(contextValue, currentContext.CancellationToken, currentContext.LogScope as ScopedLogger);
                }
                catch (Exception ex)
                {
                    throw new ExecutionFailureException($"Unable to initialize server {contextValue}: {ex}");
                }

                if (server == null)
                    throw new ExecutionFailureException("Could not resolve server " + contextValue);

                return context.WithServer(server);
            }
            if (string.Equals(contextType, "directory", StringComparison.OrdinalIgnoreCase))
            {
                return context.WithDirectory(contextValue);
            }
            else
            {
                // Server and directory are handled as for event listeners, but unknown context
                // types are reported as invalid.
                throw new ExecutionFailureException(true, "Invalid context: " + contextType);
            }
        }
        public override Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context)
        {
            // Variables supplied by a nested caller are checked first and win over any cascaded
            // variable of the same name.
            if (this.nestedVariables != null)
            {
                var variable = this.nestedVariables.GetValueOrDefault(variableName);
                if (variable != null)
                    return Task.FromResult(variable);
            }

            // The cascade is narrowed by this execution's build, release and stage name.
            var simpleContext = new Extensibility.SimpleBuildMasterContext((BuildMasterExecutionContext)context.ExternalContext, this.BuildId, this.ReleaseId, pipelineStageName: this.PipelineStageName);
            return Task.FromResult(BuildMasterVariable.GetCascadedVariable(variableName.Name, simpleContext, null, null, true, true));
        }

        #region compile
        internal static ActionStatement ToActionStatement(PipelineStageTarget target, int index)
        {
            // Index is always set; Plan and Environment are added only when non-empty. For a
            // target with plan 'Deploy', no environment and index 2, the parameters are Index='2'
            // and Plan='Deploy'.
            var parms = new Dictionary<string, string>
            {
                ["Index"] = index.ToString()
            };

            if (!string.IsNullOrEmpty(target.PlanName))
                parms["Plan"] = target.PlanName;

            if (!string.IsNullOrEmpty(target.EnvironmentName))
                parms["Environment"] = target.EnvironmentName;

            return new ActionStatement("BuildMaster::Deploy-Target", parms);
        }
        #endregion

        void INestedExecution.SetAdditionalVariables(Dictionary<RuntimeVariableName, IRuntimeVariable> variables)
        {
            this.nestedVariables = variables;
        }
        OperationProgress INestedExecution.GetProgress()
        {
            var nested = ActiveExecution.GetOperationStatus(this.GetStatus());
            // Returns null when the active execution has no operation status for this executer's
            // status.
            if (nested != null)
                return new OperationProgress(nested.PercentComplete, nested.StatementMessage);

            return null;
        }

        public override Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context)
        {
            // Adds nothing to the base behaviour.
            return base.ExecuteActionAsync(actionStatement, context);
        }
    }
}
