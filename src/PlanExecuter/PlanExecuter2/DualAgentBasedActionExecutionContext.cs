/*
 * Supplies a dual-agent action with a source agent created lazily for the current server, while
 * the target is passed on only as a server id. The source agent is disposed with the context only
 * if it was created, and a missing outer server id becomes 0.
 */
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using System;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter.PlanExecuter2
{
    internal sealed class DualAgentBasedActionExecutionContext : ActionExecutionContext, IDualAgentBasedActionExecutionContext
    {
        private readonly Lazy<AgentBase> getAgent;

        public DualAgentBasedActionExecutionContext(BmExecuterContext outerContext, int targetServerId) : base(outerContext)
        {
            this.getAgent = new Lazy<AgentBase>(() => GetAgent(this.SourceServerId));
            this.TargetServerId = targetServerId;
        }

        public AgentBase SourceAgent => this.getAgent.Value;
        public int SourceServerId => this.ServerId ?? 0;
        public int TargetServerId { get; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.getAgent.IsValueCreated)
                    this.getAgent.Value.Dispose();
            }
        }
    }
}
