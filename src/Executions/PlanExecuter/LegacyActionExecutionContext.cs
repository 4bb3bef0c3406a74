/*
 * Presents a BuildMasterExecutionContext to legacy actions as an IActionExecutionContext. Most
 * values are read straight from the wrapped context. Nullable environment and promotion ids become
 * 0 on the legacy members, while the explicit IGenericBuildMasterContext and
 * IVariableFunctionContext members keep them nullable. Variables and the numeric release number
 * are worked out on first access and cached for the life of the object. Initialize and Cleanup do
 * nothing here; they are overridden by the agent-based context.
 */
using System;
using System.Collections.Generic;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal class LegacyActionExecutionContext : IActionExecutionContext
    {
        protected readonly BuildMasterExecutionContext context;
        private Lazy<Dictionary<string, string>> variables;
        private Lazy<long> numericReleaseNumber;

        public LegacyActionExecutionContext(BuildMasterExecutionContext context)
        {
            this.context = context;
            // Wrapped once, so every read of CancellationToken returns the same adapter over the
            // context's token.
            this.CancellationToken = new LegacyActionCancellationToken(context.CancellationToken);
            this.variables = new Lazy<Dictionary<string, string>>(this.GetVariables);
#pragma warning disable CS0618 // Type or member is obsolete
            this.numericReleaseNumber = new Lazy<long>(this.GetNumericReleaseNumber);
#pragma warning restore CS0618 // Type or member is obsolete
        }

        public IActionCancellationToken CancellationToken { get; }
        public int? ApplicationGroupId => this.context.ApplicationGroupId;
        /// <summary>
        /// Reading Value on a null nullable throws InvalidOperationException, so this member needs
        /// an application id; the explicit interface member below returns the raw nullable instead.
        /// </summary>
        public int ApplicationId => this.context.ApplicationId.Value;
        public string BuildNumber => this.context.BuildNumber;
        public int? DeployableId => this.context.DeployableId;
        public int EnvironmentId => this.context.EnvironmentId.GetValueOrDefault();
        public int ExecutionId => this.context.ExecutionId;
        public int PromotionId => this.context.PromotionId.GetValueOrDefault();
        /// <summary>
        /// Always 0.
        /// </summary>
        public int ExecutionPlanActionId => 0;
        [Obsolete("Most actions do not use this value.")]
        public long NumericReleaseNumber => this.numericReleaseNumber.Value;
        public string ReleaseNumber => this.context.ReleaseNumber;
        public int? ServerId => this.context.ServerId;
        public IDictionary<string, string> Variables => this.variables.Value;

        int? IGenericBuildMasterContext.ApplicationId => this.context.ApplicationId;
        int? IVariableFunctionContext.EnvironmentId => this.context.EnvironmentId;
        int? IVariableFunctionContext.ExecutionId => this.context.ExecutionId;
        int? IGenericBuildMasterContext.PromotionId => this.context.PromotionId;
        int? IGenericBuildMasterContext.ServerRoleId => null;
        int? IVariableFunctionContext.ProjectId => null;
        /// <summary>
        /// Variable functions get a token that never signals; it is separate from the action's
        /// CancellationToken above.
        /// </summary>
        System.Threading.CancellationToken IVariableFunctionContext.CancellationToken => System.Threading.CancellationToken.None;

        public virtual void Initialize()
        {
        }

        public virtual void Cleanup()
        {
        }

        private Dictionary<string, string> GetVariables()
        {
            // The query mixes flattened ids such as EnvironmentId, where a missing environment is
            // 0, with the context's raw nullable promotion id.
            var storedValues = DB.Variables_GetVariableValues(this.EnvironmentId, null, this.ServerId, this.ApplicationGroupId, this.ApplicationId, this.DeployableId, this.ReleaseNumber, this.BuildNumber, this.context.PromotionId, this.ExecutionId);

            // Names are compared ignoring case, so "Path" and "PATH" share one entry, and a later
            // value overwrites an earlier one.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var value in storedValues)
            {
                result[value.Variable_Name] = value.Value_Text;
            }

            // Execution-engine variables are applied after the stored values, so on a name clash
            // the runtime value wins. Only scalar variables are copied; others are skipped.
            if (this.context.ExecuterContext != null)
            {
                foreach (var input in this.context.ExecuterContext.GetExecutionVariables())
                {
                    if (input.Name.Type == Privobex.ExecutionEngine.RuntimeValueType.Scalar)
                    {
                        result[input.Name.Name] = input.GetValue().AsString();
                    }
                }
            }

            return result;
        }

        [Obsolete("Most actions do not use this value.")]
        private long GetNumericReleaseNumber()
        {
            var release = DB.Releases_GetReleaseSlim(this.ApplicationId, this.ReleaseNumber);
            // A release that is not found gives 0.
            return release?.Release_Sequence ?? 0L;
        }
    }
}
