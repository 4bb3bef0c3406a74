using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.Operations
{
    /// <summary>
    /// Acquire-Server, for a server pool target: takes a free server of the pool, which is the role named, for the
    /// execution (waiting while all are in use) and gives its name as ServerName. The dispatcher releases it when
    /// the execution ends.
    /// </summary>
    internal sealed class AcquireServerOperation : Operation, IExecutingOperation
    {
        public string Role { get; set; }
        public string ServerName { get; set; }

        public async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var db = new DB.Context(false);
            var role = db.ServerRoles_GetServerRoles().FirstOrDefault(r => string.Equals(r.ServerRole_Name, this.Role, StringComparison.OrdinalIgnoreCase))
                ?? throw new ExecutionFailureException($"Server role {this.Role} not found.");

            int serverId = await ServerPools.AcquireServerAsync(role.ServerRole_Id, context.ExecutionId, context.CancellationToken);
            this.ServerName = (await db.Servers_GetServerAsync(serverId)).Servers.Single().Server_Name;
            this.LogInformation($"Acquired server {this.ServerName} from the {role.ServerRole_Name} pool.");
        }
    }
}
