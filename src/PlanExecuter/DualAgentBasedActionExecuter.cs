/*
 * Represents an action that runs against two servers: the source server comes from the ServerId
 * that this context exposes as a variable-function context, and the target server comes from the
 * constructor. Initialize must run before SourceAgent is used, because it opens the source-server
 * agent; Dispose releases that agent.
 */
using System;
using System.Collections.Generic;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    internal sealed class DualAgentBasedActionExecuter : ActionExecuter, IDualAgentBasedActionExecutionContext
    {
        private bool disposed;

        public DualAgentBasedActionExecuter(
            DualAgentBasedActionBase action,
            Extensibility.IGenericBuildMasterContext baseContext,
            int buildExecutionActionGroupActionId,
            int targetServerId,
            int? extensionConfigurationId,
            IDictionary<string, string> variables)
            : base(action, baseContext, buildExecutionActionGroupActionId, extensionConfigurationId, variables)
        {
            this.TargetServerId = targetServerId;
        }

        public BuildMasterAgent SourceAgent { get; private set; }
        public new DualAgentBasedActionBase Action => (DualAgentBasedActionBase)base.Action;
        /// <summary>
        /// Reads a nullable ServerId with Value, so the context must already have a server
        /// assigned; otherwise reading this throws InvalidOperationException.
        /// </summary>
        public int SourceServerId => ((IVariableFunctionContext)this).ServerId.Value;
        public int TargetServerId { get; }

        public override void Initialize()
        {
            base.Initialize();

            // Base initialization runs first. SourceAgent stays null until this line runs.
            this.SourceAgent = BuildMasterAgent.Create(this.SourceServerId);
        }

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls release the agent only once, while
            // base.Dispose still runs on every call.
            if (!this.disposed)
            {
                // The null check covers disposal before Initialize has created an agent.
                this.SourceAgent?.Dispose();
                this.disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
