using System;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    /// <summary>
    /// A server an execution uses, with the agent opened for it; the executer keeps one per server name and
    /// disposes the agents when the execution ends.
    /// </summary>
    internal sealed class ServerInfo
    {
        private ServerInfo(int serverId, string serverName, BuildMasterAgent agent)
        {
            this.ServerId = serverId;
            this.ServerName = serverName;
            this.Agent = agent;
        }

        public int ServerId { get; }
        public string ServerName { get; }
        public BuildMasterAgent Agent { get; }

        public static ServerInfo GetServerInfo(Servers server) => new ServerInfo(server.Server_Id, server.Server_Name, BuildMasterAgent.Create(server.Server_Id));

        /// <summary>
        /// Deletes the execution's directory on the server; a failure is logged as a warning, so cleanup never
        /// fails the execution.
        /// </summary>
        public async Task DeleteExecutionTempDirectoryAsync(int executionId, ILogSink log)
        {
            try
            {
                var fileOperations = this.Agent.GetService<IFileOperationsExecuter>();
                var path = fileOperations.GetExecutionBaseDirectory(new SimpleBuildMasterContext(executionId: executionId));
                log.LogDebug("Deleting " + path + "...");
                await fileOperations.DeleteDirectoryAsync(path);
            }
            catch (Exception ex)
            {
                log.LogWarning("Could not delete the execution directory on " + this.ServerName + ": " + ex.Message);
            }
        }
    }
}
