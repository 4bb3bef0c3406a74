/*
 * Runs a legacy action with a given context. It relays each message the action logs through its
 * own MessageLogged event and records whether any message was at Error level or above.
 */
using System;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed class LegacyActionExecuter : ActionExecuterBase, ILogger
    {
        private readonly LegacyActionExecutionContext context;

        public LegacyActionExecuter(
            ActionBase action,
            LegacyActionExecutionContext context,
            int? extensionConfigurationId
        ) : base(action, extensionConfigurationId)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            this.context = context;
            // Subscribing in the constructor relays messages the action logs at any time during
            // its life, not only while it is executing.
            action.MessageLogged += this.Action_MessageLogged;
#pragma warning restore CS0618 // Type or member is obsolete
        }

        public event EventHandler<LogMessageEventArgs> MessageLogged;
        /// <summary>
        /// Set once the first Error-level message arrives and never reset back to false.
        /// </summary>
        public bool ErrorLogged { get; private set; }

        protected internal override IActionExecutionContext GetExecutionContext() => this.context;
        /// <summary>
        /// Logging through this executer as an ILogger is routed to the action's own Log method.
        /// </summary>
        void ILogger.Log(MessageLevel logLevel, string message) => this.Action.Log(logLevel, message);

        private void Action_MessageLogged(object sender, LogMessageEventArgs e)
        {
            if (e.Level >= MessageLevel.Error)
            {
                this.ErrorLogged = true;
            }

            this.MessageLogged?.Invoke(this, e);
        }
    }
}
