/*
 * Groups the deployment plan action groups that share one sequence number, holding them in a
 * read-only list copied at construction.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    internal sealed class SequencedActionGroupSet
    {
        public SequencedActionGroupSet(IEnumerable<DeploymentPlanActionGroup> groups, int sequence)
        {
            this.ActionGroups = groups.ToList().AsReadOnly();
            this.Sequence = sequence;
        }

        /// <summary>
        /// A set counts as parallel whenever it holds more than one group, regardless of each
        /// group's own IsParallel flag; a single group or an empty set does not.
        /// </summary>
        public bool IsParallel => this.ActionGroups.Count > 1;
        public ReadOnlyCollection<DeploymentPlanActionGroup> ActionGroups { get; private set; }
        public int Sequence { get; private set; }
    }
}
