// Stand-in for the outside application model (ApplicationCache, ApplicationGroupChain): applications and their groups read from the data store.
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    /// <summary>Applications as the store holds them; each call reads the store, so changes show at once.</summary>
    public static class ApplicationCache
    {
        /// <summary>The application with the id, or null when there is none.</summary>
        public static Applications_Extended GetApplication(int applicationId) => DB.Applications_GetApplications().FirstOrDefault(a => a.Application_Id == applicationId);

        public static IEnumerable<Applications_Extended> GetApplications(bool includeInactive) => DB.Applications_GetApplications().Where(a => includeInactive || (bool)a.Active_Indicator).ToList();
    }

    /// <summary>Application groups with their parent links.</summary>
    public sealed class ApplicationGroupChain
    {
        private readonly Dictionary<int, ApplicationGroups> groups;

        public ApplicationGroupChain(IEnumerable<ApplicationGroups> groups)
        {
            this.groups = (groups ?? Enumerable.Empty<ApplicationGroups>()).ToDictionary(g => g.ApplicationGroup_Id);
        }

        public ApplicationGroupChain(SortedList<int, ApplicationGroups> groups)
            : this(groups?.Values)
        {
        }

        /// <summary>The group itself, then its parent, its parent's parent and so on; empty for an unknown group. A parent loop ends the chain.</summary>
        public IEnumerable<ApplicationGroups> GetAncestors(int applicationGroupId)
        {
            var seen = new HashSet<int>();
            var current = this.groups.TryGetValue(applicationGroupId, out var g) ? g : null;
            while (current != null && seen.Add(current.ApplicationGroup_Id))
            {
                yield return current;
                current = current.Parent_ApplicationGroup_Id is int parent && this.groups.TryGetValue(parent, out var p) ? p : null;
            }
        }

        /// <summary>True when <paramref name="ancestorGroupId"/> is a parent (at any depth) of <paramref name="applicationGroupId"/>.</summary>
        public bool IsDescendantOfGroup(int ancestorGroupId, int applicationGroupId) => this.GetAncestors(applicationGroupId).Skip(1).Any(g => g.ApplicationGroup_Id == ancestorGroupId);
    }
}
