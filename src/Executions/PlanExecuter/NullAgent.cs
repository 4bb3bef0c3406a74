/*
 * Provides a shared, do-nothing agent: ServiceRequested subscriptions are discarded, the
 * description is empty, and asking for any service throws AgentRequiredException, so code needing
 * a real agent fails at that call.
 */
using System;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Documentation;
using Privobex.Extensibility.Agents;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed class NullAgent : BuildMasterAgent
    {
        public static readonly NullAgent Instance = new NullAgent();
        public override event EventHandler<ServiceRequestedEventArgs> ServiceRequested { add { } remove { } }
        public override RichDescription GetDescription() => new RichDescription();
        protected override object GetAgentServiceInternal(Type service) => throw new AgentRequiredException();
    }
}
