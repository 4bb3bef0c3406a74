using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Rafts;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    /// <summary>
    /// The external context a plan runs in: the executer's application, release, build and environment, plus
    /// the server, role and directory that context statements set. Each With* call returns a changed copy, so
    /// a block's context never leaks into its siblings.
    /// </summary>
    internal sealed class BuildMasterExecutionContext : IBuildMasterContext, IOperationExecutionContext
    {
        public BuildMasterExecutionContext(BuildMasterExecuter executer) => this.Executer = executer;

        private BuildMasterExecutionContext(BuildMasterExecutionContext other)
        {
            this.Executer = other.Executer;
            this.ExecuterContext = other.ExecuterContext;
            this.Server = other.Server;
            this.ServerRoleId = other.ServerRoleId;
            this.ServerRoleName = other.ServerRoleName;
            this.Directory = other.Directory;
        }

        public BuildMasterExecuter Executer { get; }
        public IExecuterContext ExecuterContext { get; private set; }
        public ServerInfo Server { get; private set; }
        public int? ServerRoleId { get; private set; }
        public string ServerRoleName { get; private set; }
        /// <summary>The directory a directory context set, as written (it may be relative).</summary>
        public string Directory { get; private set; }
        /// <summary>The log scope of the operation now running; null between operations.</summary>
        public ScopedLogger CurrentLogScope { get; set; }

        public BuildMasterAgent Agent => this.Server?.Agent;
        public string ServerName => this.Server?.ServerName;
        public int? ServerId => this.Server?.ServerId;

        public int? ApplicationGroupId => this.Executer.ApplicationGroupId;
        public int? ApplicationId => this.Executer.ApplicationId;
        public int? DeployableId => null;
        public int? ExecutionId => this.Executer.ExecutionId;
        public int? EnvironmentId => this.Executer.EnvironmentId;
        public int? PromotionId => this.Executer.PromotionId;
        public int? ProjectId => null;
        public int? BuildId => this.Executer.BuildId;
        public int? ReleaseId => this.Executer.ReleaseId;
        public string ReleaseNumber => this.Executer.ReleaseNumber;
        public string BuildNumber => this.Executer.BuildNumber;
        public string PipelineStageName => this.Executer.PipelineStageName;
        public RaftItemId PipelineId => this.Executer.PipelineId;
        public CancellationToken CancellationToken => this.ExecuterContext?.CancellationToken ?? CancellationToken.None;

        /// <summary>
        /// The directory context resolved against the execution's directory on the server; without a server,
        /// the directory as written.
        /// </summary>
        public string WorkingDirectory
        {
            get
            {
                var fileOperations = this.Agent?.TryGetService<IFileOperationsExecuter>();
                if (fileOperations == null)
                    return this.Directory;

                var baseDirectory = fileOperations.GetExecutionBaseDirectory(this);
                return string.IsNullOrEmpty(this.Directory) ? baseDirectory : Path.Combine(baseDirectory, this.Directory);
            }
        }

        int IOperationExecutionContext.ExecutionId => this.Executer.ExecutionId;
        Agent IOperationExecutionContext.Agent => this.Agent;

        public BuildMasterExecutionContext WithExecuterContext(IExecuterContext context) => new BuildMasterExecutionContext(this) { ExecuterContext = context };
        /// <summary>A new server starts without a directory, since a directory belongs to the server it was set on.</summary>
        public BuildMasterExecutionContext WithServer(ServerInfo server) => new BuildMasterExecutionContext(this) { Server = server, Directory = null };
        public BuildMasterExecutionContext WithRole(int? roleId, string roleName) => new BuildMasterExecutionContext(this) { ServerRoleId = roleId, ServerRoleName = roleName };
        /// <summary>A relative directory is taken relative to the one already set.</summary>
        public BuildMasterExecutionContext WithDirectory(string directory) => new BuildMasterExecutionContext(this) { Directory = this.Directory == null ? directory : Path.Combine(this.Directory, directory) };

        /// <summary>
        /// Called after each operation succeeds. Nothing an operation does through this context is held back,
        /// so there is nothing left to write.
        /// </summary>
        public Task CommitAfterOperationAsync() => Task.CompletedTask;
    }
}
