/*
 * Runs an agent-based action on a server's agent, setting up working directories on that agent
 * before execution and tidying them afterward. The constructor sets up lazy path computations that
 * chain from the agent's legacy execution base directory to a per-deployable folder, and from
 * there to TMP, SRC and WRK folders. The lazy values query Agent, so Initialize must create it
 * before any path is read. Initialize then prepares the directories on the agent and hooks the
 * action's AfterExecute event, plus ProviderInitialized for provider-based actions. When neither
 * directory is overridden, source and target are split apart before execution and joined again
 * afterward if the action left the target empty.
 */
using System;
using System.Linq;
using System.Threading;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Variables;
using Privobex.Diagnostics;
using Privobex.Extensibility.VariableFunctions;
using Privobex.IO;
using IFileOperationsExecuter = Privobex.Agents.IFileOperationsExecuter;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter
{
    internal class AgentBasedActionExecuter : ActionExecuter, IAgentBasedActionExecutionContext
    {
        /// <summary>
        /// Each Lazy defers its path computation until first read and caches the result, so each
        /// path is resolved at most once per executer.
        /// </summary>
        private readonly Lazy<string> getBaseWorkingDirectory;
        private readonly Lazy<string> getApplicationDirectory;
        private readonly Lazy<string> getDeployableDirectory;
        private readonly Lazy<string> getTempDirectory;
        private readonly Lazy<string> getSourceDirectory;
        private readonly Lazy<string> getTargetDirectory;
        /// <summary>
        /// Guards the agent release so repeated Dispose calls dispose Agent only once.
        /// </summary>
        private bool disposed;

        public AgentBasedActionExecuter(AgentBasedActionBase action, Extensibility.IGenericBuildMasterContext baseContext, int buildExecutionActionGroupActionId, int? extensionConfigurationId, System.Collections.Generic.IDictionary<string, string> variables)
            : base(action, baseContext, buildExecutionActionGroupActionId, extensionConfigurationId, variables)
        {
            this.getBaseWorkingDirectory = new Lazy<string>(() => FileOperationsExecuter.GetBaseWorkingDirectory(this.Agent.GetService<IFileOperationsExecuter>()));
            this.getApplicationDirectory = new Lazy<string>(
                () =>
                {
                    var fileOps = this.Agent.GetService<IFileOperationsExecuter>();
                    // Appends the agent's separator so the application directory always ends with
                    // one.
                    return fileOps.GetLegacyExecutionBaseDirectory(this) + fileOps.DirectorySeparator;
                }
            );
            // Example: with DeployableId null, GetValueOrDefault yields 0, so the folder is "_D0"
            // under the application directory; with 7 it is "_D7".
            this.getDeployableDirectory = new Lazy<string>(() => PathEx.Combine(this.getApplicationDirectory.Value, "_D" + this.DeployableId.GetValueOrDefault()));
            this.getTempDirectory = new Lazy<string>(() => PathEx.Combine(this.getDeployableDirectory.Value, "TMP"));
            this.getSourceDirectory = new Lazy<string>(
                () =>
                {
                    // If either override is set, the source goes through
                    // GetSourceOrTargetDirectory even when only the target was overridden, so an
                    // empty source override falls back to the WRK folder; with no overrides the
                    // source gets its own SRC folder.
                    if (!string.IsNullOrEmpty(this.Action.OverriddenSourceDirectory) || !string.IsNullOrEmpty(this.Action.OverriddenTargetDirectory))
                        return this.GetSourceOrTargetDirectory(this.Action.OverriddenSourceDirectory);
                    else
                        return PathEx.Combine(this.getDeployableDirectory.Value, "SRC");
                }
            );
            // With no override, the target is the deployable's WRK folder.
            this.getTargetDirectory = new Lazy<string>(() => this.GetSourceOrTargetDirectory(this.Action.OverriddenTargetDirectory));
        }

        /// <summary>
        /// Hides the base Action with the narrower type; the cast throws if the base holds any
        /// other action type.
        /// </summary>
        protected new AgentBasedActionBase Action => (AgentBasedActionBase)base.Action;

        public override void Initialize()
        {
            try
            {
                // The agent is created first because InitializeRemoteConfiguration and the lazy
                // paths call its services.
                this.Agent = BuildMasterAgent.Create(this.ServerId);
                base.Initialize();
                this.InitializeRemoteConfiguration();
                this.Action.AfterExecute += this.Action_AfterExecute;

                if (this.Action is ProviderBasedAction providerPersistable)
                    providerPersistable.ProviderInitialized += this.Action_ProviderInitialized;
            }
            catch
            {
                // On any failure the partly set-up agent is disposed, and errors from that dispose
                // are swallowed so the original exception is rethrown unchanged.
                try
                {
                    this.Agent?.Dispose();
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Value throws if the context carries no server id.
        /// </summary>
        public int ServerId => ((IVariableFunctionContext)this).ServerId.Value;
        public BuildMasterAgent Agent { get; private set; }
        public string TempDirectory => this.getTempDirectory.Value;
        public string SourceDirectory => this.getSourceDirectory.Value;
        public string TargetDirectory => this.getTargetDirectory.Value;
        public string BaseWorkingDirectory => this.getBaseWorkingDirectory.Value;
        public string ApplicationDirectory => this.getApplicationDirectory.Value;

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.Agent?.Dispose();
                this.disposed = true;
            }

            // The base dispose runs on every call; only the agent release is guarded.
            base.Dispose(disposing);
        }

        private void InitializeRemoteConfiguration()
        {
            try
            {
                // When action execution is disabled in the service configuration, no directories
                // are created or changed on the agent.
                if (BuildMasterConfig.Service.DisableActionExecution)
                {
                    Logger.Debug("DisableActionExecution set; skipping InitializeRemoteConfiguration()");
                    return;
                }

                var fileOps = this.Agent.GetService<IFileOperationsExecuter>();

                // TMP is deleted and recreated so every execution starts with an empty temp
                // folder; source and target are created if missing.
                FileOperationsExecuter.DeleteDirectories(fileOps, this.TempDirectory);
                FileOperationsExecuter.CreateDirectory(fileOps, this.TempDirectory);
                FileOperationsExecuter.CreateDirectory(fileOps, this.SourceDirectory);
                FileOperationsExecuter.CreateDirectory(fileOps, this.TargetDirectory);

                // With no overrides the target is WRK and the source is SRC: the old SRC is
                // deleted, the existing WRK contents become SRC, and an empty WRK is recreated, so
                // the action reads earlier output as its source and writes to an empty target.
                if (string.IsNullOrEmpty(this.Action.OverriddenSourceDirectory) && string.IsNullOrEmpty(this.Action.OverriddenTargetDirectory))
                {
                    this.Log(MessageLevel.Debug, "Source and target directory are the same; splitting...");
                    FileOperationsExecuter.DeleteDirectories(fileOps, this.SourceDirectory);
                    FileOperationsExecuter.MoveDirectory(fileOps, this.TargetDirectory, this.SourceDirectory);
                    FileOperationsExecuter.CreateDirectory(fileOps, this.TargetDirectory);
                }

                // Used only for logging; when no server row is found the name is null and the
                // message shows an empty name.
                string serverName = BuildMaster.Data.DB.Servers_GetServer(this.ServerId).Servers.FirstOrDefault()?.Server_Name;

                this.Log(MessageLevel.Debug, "AgentBasedAction initialization complete:");
                this.Log(MessageLevel.Debug, "  Temp Directory: " + this.TempDirectory);
                this.Log(MessageLevel.Debug, "  Source Directory: " + this.SourceDirectory);
                this.Log(MessageLevel.Debug, "  Target Directory: " + this.TargetDirectory);
                this.Log(MessageLevel.Debug, "  Server: " + serverName + " (Id: " + this.ServerId + ")");
            }
            catch (Exception ex)
            {
                // The full exception goes to the action log before rethrowing, after which
                // Initialize disposes the agent.
                this.Log(MessageLevel.Error, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Paths starting with "~\" or "~/" are relative to the application directory, so "~/bin"
        /// becomes the application directory combined with "bin". Any other non-empty path is
        /// combined under the deployable's WRK folder, and null or empty yields WRK itself.
        /// </summary>
        private string GetSourceOrTargetDirectory(string path)
        {
            if (path != null)
            {
                if (path.StartsWith(@"~\") || path.StartsWith("~/"))
                    return PathEx.Combine(this.getApplicationDirectory.Value, path.Substring(2));
            }

            string directory = PathEx.Combine(this.getDeployableDirectory.Value, "WRK");
            if (!string.IsNullOrEmpty(path))
                directory = PathEx.Combine(directory, path);

            return directory;
        }

        /// <summary>
        /// Reverses the initialization split when there are no overrides: if the target is empty
        /// and the source is not, the target is deleted and the source moved into its place. If the
        /// target has content, the source stays in SRC until the next split deletes it.
        /// </summary>
        private void Action_AfterExecute(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(this.Action.OverriddenSourceDirectory) && string.IsNullOrEmpty(this.Action.OverriddenTargetDirectory))
            {
                var fileOps = this.Agent.GetService<IFileOperationsExecuter>();

                if (IsDirectoryEmpty(fileOps, this.TargetDirectory))
                {
                    if (IsDirectoryEmpty(fileOps, this.SourceDirectory))
                    {
                        this.Log(Diagnostics.MessageLevel.Debug, "Target and source unused; no cleanup needed.");
                        return;
                    }

                    this.Log(Diagnostics.MessageLevel.Debug, "Target directory unused; joining with source.");

                    // Up to five attempts with a 500 ms pause between them; the fifth failure is
                    // rethrown, and the break leaves the loop after the first success.
                    const int retryMax = 5;
                    for (int i = 0; i < retryMax; i++)
                    {
                        try
                        {
                            FileOperationsExecuter.DeleteDirectories(fileOps, this.TargetDirectory);

                            // If the source no longer exists, the attempt only deletes the target
                            // and still counts as a success.
                            if (FileOperationsExecuter.DirectoryExists(fileOps, this.SourceDirectory))
                                FileOperationsExecuter.MoveDirectory(fileOps, this.SourceDirectory, this.TargetDirectory);
                        }
                        catch (Exception ex)
                        {
                            if (i == retryMax - 1)
                                throw;

                            this.Log(Diagnostics.MessageLevel.Debug, "Error while joining (" + ex.Message + "); retrying...");
                            Thread.Sleep(500);
                            continue;
                        }

                        break;
                    }
                }
                else
                {
                    this.Log(Diagnostics.MessageLevel.Debug, "Target directory used. Abandoning source.");
                }
            }
        }

        /// <summary>
        /// Applies variable replacement to the provider's persistent properties, evaluated against
        /// this executer and its variables.
        /// </summary>
        private void Action_ProviderInitialized(object sender, ProviderInitializedEventArgs e)
        {
            Util.Variables.ApplyVariableReplacementsToPersistentProperties(e.Provider, new LegacyVariableEvaluationContext(this, this.Variables));
        }

        /// <summary>
        /// A missing directory (null entry) counts as empty, as do null or zero-length file and
        /// subdirectory arrays; only the top level is listed because Recurse is false.
        /// </summary>
        private static bool IsDirectoryEmpty(IFileOperationsExecuter fileOps, string path)
        {
            var result = fileOps.GetDirectoryEntry(new GetDirectoryEntryCommand { Path = path, IncludeRootPath = false, Recurse = false });
            return (result.Entry == null || ((result.Entry.Files == null || result.Entry.Files.Length == 0) && (result.Entry.SubDirectories == null || result.Entry.SubDirectories.Length == 0)));
        }
    }
}
