/*
 * Connects the execution engine to the build server: it supplies the root context for an
 * execution, resolves global variables from the database for the current context, evaluates
 * expressions and runs action statements. An action statement is turned into an ActionBase and
 * given a context that fits its kind (dual-agent, agent-based or plain). The action is then
 * initialized and executed inside using blocks, and its result is reported as success or failure.
 * TryGetGlobalVariable and GetExternalContext cast the engine's external context directly to
 * BmExecuterContext and throw if it is anything else.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Configurers.Extension;
using Privobex.BuildMaster.Windows.ServiceApplication.Util;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter.PlanExecuter2
{
    internal sealed class DeploymentPlanExecuter2 : IExecutionHostEnvironment
    {
        private readonly BmExecuterContext rootContext;

        public DeploymentPlanExecuter2(BuildExecutions_Extended execution)
        {
            this.rootContext = new BmExecuterContext(execution);
        }

        /// <summary>
        /// The root context built from the execution row; the engine hands it back as
        /// ExternalContext in the calls below.
        /// </summary>
        object IExecutionHostEnvironment.DefaultExternalContext => this.rootContext;

        NamedMethod IExecutionHostEnvironment.TryGetGlobalMethod(string methodName)
        {
            return null;
        }
        /// <summary>
        /// Queries every variable visible to the current scope ids and keeps the first whose name
        /// matches, ignoring case; null tells the engine that no such global exists.
        /// </summary>
        IRuntimeVariable IExecutionHostEnvironment.TryGetGlobalVariable(string variableName, IExecuterContext context)
        {
            var ctx = (BmExecuterContext)context.ExternalContext;
            var v = StoredProcs.Variables_GetVariableValues(
                ctx.EnvironmentId,
                ctx.ServerId,
                ctx.ApplicationGroupId,
                ctx.ApplicationId,
                ctx.DeployableId,
                ctx.ReleaseNumber,
                ctx.BuildNumber,
                ctx.ExecutionId
            ).Enumerate().FirstOrDefault(c => string.Equals(c.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));

            if (v != null)
                return new BmSystemVariable(v, ctx);
            else
                return null;
        }
        RuntimeValue IExecutionHostEnvironment.EvaluateExpression(string expression, IExecuterContext context)
        {
            // No action context is passed here, so variable functions called from an expression
            // receive the BmExecuterContext as their build context.
            return ProcessedString.Parse(expression).Evaluate(new ExecuterVariableEvaluationContext(context));
        }
        ActionExecutionResult IExecutionHostEnvironment.ExecuteAction(ActionStatement actionStatement, IExecuterContext context)
        {
            var outerCtx = context.ExternalContext as BmExecuterContext;
            var action = GetAction(actionStatement);

            ActionExecutionContext actionContext;
            // The dual-agent test comes first, so an action that matches both tests gets the dual
            // context.
            if (action is Privobex.BuildMaster.Extensibility.Actions.DualAgentBasedActionBase)
            {
                // The target_server argument is read as text and resolved by ResolveServer, so
                // "id:5" gives server 5.
                if (!actionStatement.Arguments.TryGetValue("target_server", out var targetServer))
                    throw new Exception("Targer server missing.");

                actionContext = new DualAgentBasedActionExecutionContext(outerCtx, this.ResolveServer(targetServer));
            }
            else if (action is Privobex.BuildMaster.Extensibility.Actions.AgentBasedActionBase agentBasedAction)
            {
                // The directory overrides are read from the action itself and carried into the
                // context, which builds the SRC and WRK paths from them.
                actionContext = new AgentBasedActionExecutionContext(outerCtx, agentBasedAction.OverriddenSourceDirectory, agentBasedAction.OverriddenTargetDirectory);
            }
            else
            {
                actionContext = new ActionExecutionContext(outerCtx);
            }

            using (actionContext)
            using (var actionHost = new ActionExecutionHost(actionContext, action))
            {
                actionHost.Initialize();

                // The host and then the action context, with its agent, are disposed after the run.
                return actionHost.Execute() ? ActionExecutionResult.Success : ActionExecutionResult.Failure;
            }
        }

        object IExecutionHostEnvironment.GetExternalContext(string contextType, string contextValue, IExecuterContext currentContext)
        {
            var currCtx = (BmExecuterContext)currentContext.ExternalContext;

            if (string.Equals(contextType, "deployable", StringComparison.OrdinalIgnoreCase))
                throw new NotImplementedException();
            if (string.Equals(contextType, "server", StringComparison.OrdinalIgnoreCase))
                throw new NotImplementedException();
            throw new ArgumentException("Invalid context type.");
        }

        private int ResolveServer(string serverText)
        {
            // Only the id:N form is handled; for "id:42", Substring(3) leaves "42" and the result
            // is 42.
            if (Regex.IsMatch(serverText, "^id:[0-9]+"))
            {
                return int.Parse(serverText.Substring(3));
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        private static ActionBase GetAction(ActionStatement statement)
        {
            // A legacy_action statement carries the whole action serialized as XML in its config
            // argument; a missing or empty config throws.
            if (string.Equals(statement.ActionName, "legacy_action", StringComparison.OrdinalIgnoreCase))
            {
                statement.Arguments.TryGetValue("config", out var configXml);
                if (string.IsNullOrEmpty(configXml))
                    throw new Exception();

                return (ActionBase)Persistence.DeserializeFromPersistedObjectXml(configXml);
            }

            throw new NotImplementedException();
        }
    }
}
