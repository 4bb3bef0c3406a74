/*
 * Builds a read-only view of one deployment plan from a database result: its id, its name, its
 * action groups with their actions, and those groups batched into numbered execution sets. Groups
 * are sorted by their sequence, and each group's actions are sorted by action sequence. Active
 * groups are then walked in that order, and consecutive parallel groups are merged into one set.
 * Equality depends only on the plan id.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Privobex.BuildMaster.Data.DB.Outputs;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    internal sealed class DeploymentPlan : System.IEquatable<DeploymentPlan>
    {
        public DeploymentPlan(Plans_GetDeploymentPlan info)
        {
            // First() throws if the result holds no plan row, so the first row is taken as the
            // plan.
            var planInfo = info.DeploymentPlans.First();

            this.Id = planInfo.DeploymentPlan_Id;
            this.Name = planInfo.DeploymentPlan_Name;
            // The group join gives a group with no matching actions an empty sequence rather than
            // dropping the group.
            this.PlanActionGroups =
                (from extGroup in info.DeploymentPlanActionGroups_Extended
                 join extActions in info.ActionGroupActions_Extended on extGroup.ActionGroup_Id equals extActions.ActionGroup_Id into groupActions
                 select new DeploymentPlanActionGroup(extGroup, groupActions.OrderBy(a => a.Action_Sequence))).OrderBy(g => g.Sequence).ToList().AsReadOnly();
            this.SequencedSets = GetSequencedSets(this.PlanActionGroups).ToList().AsReadOnly();
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public ReadOnlyCollection<DeploymentPlanActionGroup> PlanActionGroups { get; private set; }
        public ReadOnlyCollection<SequencedActionGroupSet> SequencedSets { get; private set; }

        /// <summary>
        /// Two plans with the same id are equal even if their names or groups differ.
        /// </summary>
        public bool Equals(DeploymentPlan other)
        {
            if (other == null)
                return false;

            return this.Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as DeploymentPlan);
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        /// <summary>
        /// Numbers sets from 1. A non-parallel group closes any pending parallel batch before
        /// forming its own set, and inactive groups are skipped. For example, the order P,P,S,P
        /// yields {P,P}=1, {S}=2, {P}=3.
        /// </summary>
        private static IEnumerable<SequencedActionGroupSet> GetSequencedSets(ReadOnlyCollection<DeploymentPlanActionGroup> actionGroups)
        {
            int groupSequence = 1;
            var parallelGroups = new List<DeploymentPlanActionGroup>(1);
            foreach (var group in actionGroups.Where(g => g.IsActive))
            {
                if (group.IsParallel)
                {
                    parallelGroups.Add(group);
                }
                else
                {
                    if (parallelGroups.Count > 0)
                    {
                        yield return new SequencedActionGroupSet(parallelGroups, groupSequence++);
                        parallelGroups.Clear();
                    }

                    yield return new SequencedActionGroupSet(new DeploymentPlanActionGroup[] { group }, groupSequence++);
                }
            }

            // A trailing parallel batch takes the current number without incrementing it.
            if (parallelGroups.Count > 0)
                yield return new SequencedActionGroupSet(parallelGroups, groupSequence);
        }
    }
}
