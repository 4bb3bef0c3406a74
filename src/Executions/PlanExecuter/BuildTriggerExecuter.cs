/*
 * Runs a build trigger plan as a BuildMaster execution. Its execution id and application fields
 * come from the trigger execution record, and its release, build, environment, promotion and
 * pipeline fields are always null. The constructor keeps a list of variables, and later global
 * variable lookups search that list through cascading resolution. Switches to a server or
 * directory context return new execution contexts built from the current one, and any other
 * context type fails the execution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    /// <summary>
    /// Executes build trigger plans.
    /// </summary>
    internal sealed class BuildTriggerExecuter : BuildMasterExecuter
    {
        /// <summary>
        /// Searched by TryGetGlobalVariableAsync. It is the same list object the caller passed in,
        /// including any entry the constructor appended.
        /// </summary>
        private readonly List<BuildMasterVariable> deploymentVariables;

        public BuildTriggerExecuter(ScopedStatementBlock plan, BuildTriggerExecutions_Extended triggerExecution, Servers server, List<BuildMasterVariable> deploymentVariables)
            : base(plan, null, null)
        {
            this.Execution = triggerExecution;
            this.Server = server;

            // When the trigger has no plan name, the supplied variables are also exposed as one
            // map keyed by variable name. The map is built before the add, so it does not contain
            // itself, and two variables sharing a name make ToDictionary throw. For example, A=1
            // and B=2 give BuildTriggerVariables = {A:1, B:2}.
            if (string.IsNullOrWhiteSpace(triggerExecution.Plan_Name))
            {
                deploymentVariables.Add(
                    new BuildMasterVariable(
                        new RuntimeVariableName("BuildTriggerVariables", RuntimeValueType.Map),
                        new RuntimeValue(deploymentVariables.ToDictionary(v => v.Name.Name, v => v.Value)),
                        BuildMasterVariableScope.BuildTrigger,
                        false
                    )
                );
            }

            this.deploymentVariables = deploymentVariables;
        }

        public BuildTriggerExecutions_Extended Execution { get; }
        public Servers Server { get; }

        /// <summary>
        /// Values tied to the trigger come from its execution record, and the remaining identifiers
        /// are fixed at null.
        /// </summary>
        public override int ExecutionId => this.Execution.Execution_Id;
        public override int? ApplicationId => this.Execution.Application_Id;
        public override string ApplicationName => this.Execution.Application_Name;
        public override int? ApplicationGroupId => this.Execution.ApplicationGroup_Id;
        public override int? ReleaseId => null;
        public override string ReleaseNumber => null;
        public override string ReleaseName => null;
        public override int? BuildId => null;
        public override string BuildNumber => null;
        public override int? EnvironmentId => null;
        public override string EnvironmentName => null;
        public override int? PromotionId => null;
        public override RaftItemId PipelineId => null;
        public override string PipelineStageName => null;

        public override async Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext)
        {
            var currentExecutionContext = (BuildMasterExecutionContext)currentContext.ExternalContext;

            if (string.Equals(contextType, "server", StringComparison.OrdinalIgnoreCase))
            {
                ServerInfo server;
                // Any exception while looking up the server becomes an execution failure whose
                // message includes the original exception text.
                try { server = await GetServerAsync(contextValue, currentContext.CancellationToken, currentContext.LogScope as ScopedLogger); }
                catch (Exception ex) { throw new ExecutionFailureException("Unable to initialize server " + contextValue + ": " + ex); }

                // A lookup that completes but returns no server is reported as a separate failure.
                if (server == null)
                    throw new ExecutionFailureException("Could not resolve server " + contextValue);

                return currentExecutionContext.WithServer(server);
            }
            else if (string.Equals(contextType, "directory", StringComparison.OrdinalIgnoreCase))
            {
                // The directory value is passed to the context as given, with no lookup here.
                return currentExecutionContext.WithDirectory(contextValue);
            }
            else
            {
                // Any other context type stops the execution with this message.
                throw new ExecutionFailureException(true, "Cannot set " + contextType + " context in a build trigger execution.");
            }
        }
        public override Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context)
        {
            // Only the execution context is supplied, and the other four arguments of the
            // extensibility context are null.
            var extensibilityContext = new SimpleBuildMasterContext((BuildMasterExecutionContext)context.ExternalContext, null, null, null, null);

            // The lookup runs synchronously, and its result is wrapped in an already completed
            // task.
            return Task.FromResult<IRuntimeVariable>(
                BuildMasterVariable.GetCascadedVariable(variableName.Name, extensibilityContext, null, this.deploymentVariables, true, true)
            );
        }
    }
}
