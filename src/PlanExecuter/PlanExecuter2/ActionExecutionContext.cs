/*
 * Exposes the ids of a BmExecuterContext to a legacy action as the context it runs with, and
 * serves as the base class for the agent-based contexts. Each id is read from the outer context on
 * every access, so this context reflects whatever BmExecuterContext it was given. Subclasses add
 * agents and release them through the protected Dispose(bool) hook, which does nothing here.
 */
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Windows.ServiceApplication.Util;
using System;
using System.Collections.Generic;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter.PlanExecuter2
{
    internal class ActionExecutionContext : IActionExecutionContext, IGenericBuildMasterContext, IDisposable
    {
        private readonly BmExecuterContext outerContext;
        /// <summary>
        /// Built on first access by Lazy's parameterless form, so Variables hands back the same
        /// dictionary instance each time it is read from this context.
        /// </summary>
        private readonly Lazy<Dictionary<string, string>> getLegacyVariableList;

        public ActionExecutionContext(BmExecuterContext outerContext)
        {
            this.outerContext = outerContext;
            this.getLegacyVariableList = new Lazy<Dictionary<string, string>>();
        }

        public int? ApplicationGroupId => this.outerContext.ApplicationGroupId;
        public int ApplicationId => this.outerContext.ApplicationId;
        public string ReleaseNumber => this.outerContext.ReleaseNumber;
        public string BuildNumber => this.outerContext.BuildNumber;
        public int? DeployableId => this.outerContext.DeployableId;
        /// <summary>
        /// A null environment in the outer context is reported as 0 here, and the
        /// IGenericBuildMasterContext view below passes on that 0 rather than null.
        /// </summary>
        public int EnvironmentId => this.outerContext.EnvironmentId ?? 0;
        public int ExecutionId => this.outerContext.ExecutionId;
        public int? ServerId => this.outerContext.ServerId;
        public int? WorkflowId => this.outerContext.WorkflowId;

        public IActionCancellationToken CancellationToken => throw new NotImplementedException();

        int IActionExecutionContext.ExecutionPlanActionId => 0;
        long IActionExecutionContext.NumericReleaseNumber => 0;
        IDictionary<string, string> IActionExecutionContext.Variables => this.getLegacyVariableList.Value;
        int? IGenericBuildMasterContext.ApplicationId => this.ApplicationId;
        int? IGenericBuildMasterContext.ExecutionId => this.ExecutionId;
        int? IGenericBuildMasterContext.EnvironmentId => this.EnvironmentId;

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Each call creates a new agent from the server id; subclasses wrap the call in a Lazy so
        /// one agent is made per context, and they dispose it themselves.
        /// </summary>
        protected static AgentBase GetAgent(int serverId)
        {
            return Util.Agents.CreateAgentFromId(serverId);
        }
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
