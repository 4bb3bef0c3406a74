// Stand-in for the outside database access layer (Privobex.BuildMaster.Data.DB.Outputs): results of procedures that return several tables.
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public static class Outputs
        {
            public sealed class UserList
            {
                public List<Users> Users;
            }

            public sealed class RoleList
            {
                public List<Roles> Roles;
            }

            public sealed class ServerList
            {
                public List<Servers> Servers;
            }

            public sealed class EnvironmentDetail
            {
                public List<Environments_Extended> Environments_Extended;
                public List<Servers> Servers;
            }

            public sealed class EventOccurrence
            {
                public List<EventOccurences_Extended> EventOccurences_Extended;
                public List<EventOccurenceDetails> EventOccurenceDetails;
            }

            public sealed class EventListenerSet
            {
                public List<EventListeners> EventListeners;
                public List<EventListenerStages> EventListenerStages;
                public List<EventListenerApplications> EventListenerApplications;
                public List<EventListenerApplicationGroups> EventListenerApplicationGroups;
            }

            public sealed class RepositoryMonitor
            {
                public List<RepositoryMonitors_Extended> RepositoryMonitors_Extended;
                public List<RepositoryMonitorStates> RepositoryMonitorStates;

                public void Deconstruct(out RepositoryMonitors_Extended monitor, out IEnumerable<RepositoryMonitorStates> states)
                {
                    monitor = this.RepositoryMonitors_Extended.FirstOrDefault();
                    states = this.RepositoryMonitorStates;
                }
            }

            public sealed class Infrastructure
            {
                public List<Servers> Servers;
                public List<Environments_Extended> Environments;
                public List<ServerRoles> ServerRoles;
                public List<ServerEnvironments> ServerEnvironments;
                public List<ServerRoleServers> ServerRoleServers;
            }
        }
    }
}
