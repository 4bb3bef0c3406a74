/*
 * Holds one action group of a deployment plan, copying the plan row's fields into properties that
 * only the constructor sets and pairing them with that group's actions. Indicator columns are cast
 * to bool, and the optional failure-continue indicator counts as No when it is null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    internal sealed class DeploymentPlanActionGroup
    {
        public DeploymentPlanActionGroup(DeploymentPlanActionGroups_Extended planActionGroup, IEnumerable<ActionGroupActions_Extended> actions)
        {
            this.Id = planActionGroup.DeploymentPlanActionGroup_Id;
            this.Sequence = planActionGroup.DeploymentPlanActionGroup_Sequence;
            this.DeployableName = planActionGroup.Deployable_Name;
            this.IsActive = (bool)planActionGroup.Active_Indicator;
            this.IsParallel = (bool)planActionGroup.Parallel_Indicator;
            this.IterateDeployables = (bool)planActionGroup.Iterate_Deployables_Indicator;
            this.IterateServers = (bool)planActionGroup.Iterate_Servers_Indicator;
            this.Name = planActionGroup.ActionGroup_Name;
            this.ServerId = planActionGroup.Server_Id;
            this.ServerVariableName = planActionGroup.Server_Variable_Name;
            this.DeployableApplicationId = planActionGroup.Referenced_Application_Id;
            this.OnSuccessDeploymentPlanActionGroupId = planActionGroup.OnSuccess_DeploymentPlanActionGroup_Id;
            this.OnFailureDeploymentPlanActionGroupId = planActionGroup.OnFailure_DeploymentPlanActionGroup_Id;
            // A null OnFailure_Continue column becomes No, so OnFailureContinue is false unless
            // the column is set.
            this.OnFailureContinue = (bool)(planActionGroup.OnFailure_Continue_Indicator ?? YN.No);
            // A blank or whitespace-only predicate configuration leaves PredicateConfig null
            // rather than empty.
            if (!string.IsNullOrWhiteSpace(planActionGroup.Predicate_Configuration))
                this.PredicateConfig = planActionGroup.Predicate_Configuration;
            // The actions are copied into a list here, so later changes to the source sequence
            // have no effect, and callers get a collection they cannot modify.
            this.Actions = new ReadOnlyCollection<ActionGroupActions_Extended>(actions.ToList());
        }
        public int Id { get; private set; }
        public int Sequence { get; private set; }
        public string DeployableName { get; private set; }
        public bool IsActive { get; private set; }
        public string Name { get; private set; }
        public string PredicateConfig { get; private set; }
        public int? ServerId { get; private set; }
        public string ServerVariableName { get; private set; }
        public int? DeployableApplicationId { get; private set; }
        public bool IsParallel { get; private set; }
        public bool IterateServers { get; private set; }
        public bool IterateDeployables { get; private set; }

        /// <summary>
        /// These ids name other plan action groups to follow on success or failure; each is null
        /// when the row has none.
        /// </summary>
        public int? OnSuccessDeploymentPlanActionGroupId { get; private set; }
        public int? OnFailureDeploymentPlanActionGroupId { get; private set; }
        public bool OnFailureContinue { get; private set; }

        public ReadOnlyCollection<ActionGroupActions_Extended> Actions { get; private set; }
    }
}
