/*
 * Caches one status string per server id: GetServerStatus asks the server's agent only on a cache
 * miss, SetServerStatus overwrites an entry, and Reset empties the cache so later reads query
 * agents again.
 */
using System.Collections.Concurrent;
using Privobex.BuildMaster.Agents;
using Privobex.BuildMaster.Data.Domains;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Caches server statuses
    /// </summary>
    internal static class ServerManager
    {
        private static ConcurrentDictionary<int, string> ServerStatuses = new ConcurrentDictionary<int, string>();

        /// <summary>
        /// Clears server caches.
        /// </summary>
        public static void Reset()
        {
            ServerStatuses.Clear();
        }

        public static string GetServerStatus(int serverId)
        {
            // Under concurrent first reads the factory may run more than once, but only one result
            // is stored.
            return ServerStatuses.GetOrAdd(serverId, GetServerStatusInternal);
        }

        public static void SetServerStatus(int serverId, string status)
        {
            ServerStatuses[serverId] = status;
        }

        private static string GetServerStatusInternal(int serverId)
        {
            try
            {
                using (var agent = Util.Agents.CreateAgentFromId(serverId))
                {
                    return agent.GetAgentStatus(HostedAgentContext.Instance);
                }
            }
            catch
            {
                // Any failure yields Error, which GetOrAdd then caches until SetServerStatus or
                // Reset replaces it.
                return ServerStatus.Error;
            }
        }
    }
}
