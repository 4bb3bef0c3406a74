/*
 * Wraps one action so it can run within an execution, and serves as that action's execution
 * context, cancellation token and variable-evaluation context. Context values such as application,
 * release and server come from the base context given to the constructor, with some nullable IDs
 * unwrapped for the action-facing interface. Legacy variable and function lookups go to the base
 * context when it supports them, or else to a new LegacyVariableEvaluationContext built around it.
 * Each log message the action raises is appended to the database under this action's group action
 * ID. Cancel sets a volatile flag and signals a lazily created wait handle under a shared lock, so
 * the handle works whether it is requested before or after cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.BuildMaster;
using Privobex.Documentation;
using Privobex.Extensibility.Configurations;

using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.BuildMaster.Variables;


namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    /// <summary>
    /// Represents an action configuration that may be executed as part of a project execution workflow.
    /// </summary>
    internal class ActionExecuter : ActionExecuterBase, IActionExecutionContext, IActionCancellationToken, IGenericBuildMasterContext, Privobex.Extensibility.VariableFunctions.IVariableFunctionContext, ILegacyVariableEvaluationContext
    {
        /// <summary>
        /// Volatile so that IsCancellationRequested and ThrowIfCancellationRequested, which read it
        /// without the lock, see a Cancel made on another thread.
        /// </summary>
        private volatile bool isCanceled;
        /// <summary>
        /// Null until WaitHandle is first requested.
        /// </summary>
        private ManualResetEvent cancelEvent;
        /// <summary>
        /// Guards creating, signaling and disposing cancelEvent, so a handle created while Cancel
        /// runs cannot miss the signal.
        /// </summary>
        private object eventLock = new object();
        private IGenericBuildMasterContext baseContext;
        private ILegacyVariableEvaluationContext legacyVariableContext;

        public ActionExecuter(ActionBase action, IGenericBuildMasterContext baseContext, int buildExecutionActionGroupActionId, int? extensionConfigurationId, IDictionary<string, string> variables)
            : base(action, extensionConfigurationId)
        {
            this.BuildExecutionActionGroupActionId = buildExecutionActionGroupActionId;

            this.Variables = variables;
            // Subscribed once here, so every log message from the action is written through
            // Action_LogReceived.
            this.Action.LogReceived += new EventHandler<LogReceivedEventArgs>(Action_LogReceived);

            this.baseContext = baseContext;
            // A base context that already implements the legacy interface is used directly;
            // otherwise it is wrapped.
            this.legacyVariableContext = baseContext as ILegacyVariableEvaluationContext ?? new LegacyVariableEvaluationContext(baseContext);
        }

        public event EventHandler ReplaceVariables;

        public int BuildExecutionActionGroupActionId { get; }

        public virtual void Initialize()
        {
            // Initialize does nothing but raise ReplaceVariables with empty arguments.
            this.OnReplaceVariables(EventArgs.Empty);
        }
        public virtual void Cancel()
        {
            lock (this.eventLock)
            {
                // The flag is set inside the lock, so a WaitHandle getter that runs afterwards
                // creates its event already signaled.
                this.isCanceled = true;
                this.cancelEvent?.Set();
            }
        }
        public override bool ExecuteAction(bool resumeOnError, bool logErrorsAsWarnings)
        {
            // When the service configuration disables action execution, only
            // CreateOrPromoteBuildActionBase actions still run; any other action is skipped and
            // reported as successful.
            var canExecute = !BuildMasterConfig.Service.DisableActionExecution;
            if (canExecute || this.Action is CreateOrPromoteBuildActionBase)
            {
                return base.ExecuteAction(resumeOnError, logErrorsAsWarnings);
            }
            else
            {
                if (!canExecute) Thread.Sleep(1000); //prevents service from looping too quickly when actions are disabled
                return true;
            }
        }

        protected override IActionExecutionContext GetExecutionContext()
        {
            return this;
        }

        protected override void Dispose(bool disposing)
        {
            lock (this.eventLock)
            {
                if (this.cancelEvent != null)
                    this.cancelEvent.Dispose();
            }

            base.Dispose(disposing);
        }

        protected virtual void OnReplaceVariables(EventArgs e)
        {
            this.ReplaceVariables?.Invoke(this, e);
        }

        #region IActionExecutionContext Members

        public IDictionary<string, string> Variables { get; }
        /// <summary>
        /// Value throws InvalidOperationException when the base context has no execution ID, unlike
        /// EnvironmentId, which falls back to 0.
        /// </summary>
        public int ExecutionId => ((Privobex.Extensibility.VariableFunctions.IVariableFunctionContext)this.baseContext).ExecutionId.Value;
        public int PromotionId => this.baseContext.PromotionId.Value;

        int IActionExecutionContext.ExecutionPlanActionId => this.BuildExecutionActionGroupActionId;

        public int ApplicationId => this.baseContext.ApplicationId.Value;
        public int? ApplicationGroupId => this.baseContext.ApplicationGroupId;
        public int? DeployableId => this.baseContext.DeployableId;
        /// <summary>
        /// With no environment in the base context this returns 0 rather than null.
        /// </summary>
        public int EnvironmentId => ((Privobex.Extensibility.VariableFunctions.IVariableFunctionContext)this.baseContext).EnvironmentId.GetValueOrDefault();
        public string ReleaseNumber => this.baseContext.ReleaseNumber;
        public string BuildNumber => this.baseContext.BuildNumber;
        long IActionExecutionContext.NumericReleaseNumber => ((IActionExecutionContext)this.baseContext).NumericReleaseNumber;

        int? IGenericBuildMasterContext.ApplicationId => this.ApplicationId;
        /// <summary>
        /// The nullable forms re-wrap the unwrapped values, so they either return a value or throw,
        /// and never return null.
        /// </summary>
        int? Privobex.Extensibility.VariableFunctions.IVariableFunctionContext.ExecutionId => this.ExecutionId;
        int? Privobex.Extensibility.VariableFunctions.IVariableFunctionContext.EnvironmentId => this.EnvironmentId;
        int? Privobex.Extensibility.VariableFunctions.IVariableFunctionContext.ServerId => ((Privobex.Extensibility.VariableFunctions.IVariableFunctionContext)this.baseContext).ServerId;
        int? IGenericBuildMasterContext.ServerRoleId => this.baseContext.ServerRoleId;
        int? IGenericBuildMasterContext.PromotionId => this.baseContext.PromotionId;
        /// <summary>
        /// ProjectId is always null, and the variable-function token is the default
        /// CancellationToken, which Cancel does not affect.
        /// </summary>
        int? Privobex.Extensibility.VariableFunctions.IVariableFunctionContext.ProjectId => null;
        System.Threading.CancellationToken Privobex.Extensibility.VariableFunctions.IVariableFunctionContext.CancellationToken => default(System.Threading.CancellationToken);

        IActionCancellationToken IActionExecutionContext.CancellationToken => this;

        bool IActionCancellationToken.IsCancellationRequested => this.isCanceled;
        WaitHandle IActionCancellationToken.WaitHandle
        {
            get
            {
                lock (this.eventLock)
                {
                    if (this.cancelEvent == null)
                    {
                        // The initial state copies isCanceled, so a handle first requested after
                        // Cancel starts signaled; one created earlier is signaled by Cancel
                        // itself.
                        this.cancelEvent = new ManualResetEvent(this.isCanceled);
                    }

                    return this.cancelEvent;
                }
            }
        }

        #endregion

        IGenericBuildMasterContext ILegacyVariableEvaluationContext.GenericContext => this.baseContext;

        void IActionCancellationToken.ThrowIfCancellationRequested()
        {
            if (this.isCanceled)
            {
                // Actions that poll cancellation stop by this exception rather than by a return
                // value.
                throw new ActionCanceledException();
            }
        }

        private void Action_LogReceived(object sender, LogReceivedEventArgs e)
        {
            try
            {
               // The log level is stored as its integer value against this action's group action
               // ID.
               DB.LegacyExecutions_AppendActionLog(this.BuildExecutionActionGroupActionId,(int)e.LogLevel,e.Message);
            }
            catch (Exception ex)
            {
                // A failure to store the message is logged and swallowed, so a database error does
                // not stop the running action.
                Privobex.Diagnostics.Logger.Log(Privobex.Diagnostics.MessageLevel.Error, ex.Message, "Action Executer", ex.StackTrace);
            }
        }

        /// <summary>
        /// Each of the legacy lookups is passed unchanged to the context chosen in the constructor.
        /// </summary>
        string ILegacyVariableEvaluationContext.GetVariableValue(string variableName)
        {
            return this.legacyVariableContext.GetVariableValue(variableName);
        }

        Privobex.Extensibility.VariableFunctions.VariableFunction ILegacyVariableEvaluationContext.GetFunction(string functionName)
        {
            return this.legacyVariableContext.GetFunction(functionName);
        }

        Privobex.Extensibility.VariableFunctions.VariableFunction ILegacyVariableEvaluationContext.GetFunctionByAlias(string functionAlias)
        {
            return this.legacyVariableContext.GetFunctionByAlias(functionAlias);
        }
    }
}
