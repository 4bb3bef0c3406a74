/*
 * Adds agent file paths to the legacy context for agent-based actions. Source and target
 * directories come from the action's overrides when set. Without a target override, the target is
 * a "_D" plus deployable id folder under the agent's execution base directory, with a "_TMP"
 * sibling used as temporary space. Initialize creates and empties these folders before the action
 * runs. Cleanup empties the temporary folder and, when an override is missing and the target holds
 * anything, may delete the source and move the target to the source path.
 */
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Files;
using Privobex.IO;
using System.Linq;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed class LegacyAgentBasedActionExecutionContext : LegacyActionExecutionContext, IAgentBasedActionExecutionContext
    {
        private string sourceOverride;
        private string targetOverride;

        public LegacyAgentBasedActionExecutionContext(BuildMasterExecutionContext context, AgentBasedActionBase action)
            : base(context)
        {
            // A null action leaves both overrides null, so the default paths are used.
            this.sourceOverride = action?.OverriddenSourceDirectory;
            this.targetOverride = action?.OverriddenTargetDirectory;
        }

        public BuildMasterAgent Agent => (BuildMasterAgent)this.context.Agent;
        public string ApplicationDirectory => this.context.Agent.GetService<IFileOperationsExecuter>().GetExecutionBaseDirectory(this);
        public string BaseWorkingDirectory => this.context.GetBaseDirectory();
        public string SourceDirectory => this.context.ResolvePath(this.sourceOverride);
        /// <summary>
        /// For example, deployable 7 with no target override gives "&lt;execution base&gt;/_D7",
        /// and a missing deployable gives "_D0".
        /// </summary>
        public string TargetDirectory => !string.IsNullOrEmpty(this.targetOverride) ? this.context.ResolvePath(this.targetOverride) : PathEx.Combine(this.ApplicationDirectory, "_D" + this.context.DeployableId.GetValueOrDefault().ToString());
        /// <summary>
        /// Beside the default target, e.g. "_D7_TMP", so clearing it never touches the target.
        /// </summary>
        public string TempDirectory => PathEx.Combine(this.ApplicationDirectory, "_D" + this.context.DeployableId.GetValueOrDefault().ToString() + "_TMP");
        /// <summary>
        /// A missing server id becomes 0 for the agent-based interface.
        /// </summary>
        int IAgentBasedActionExecutionContext.ServerId => this.context.ServerId.GetValueOrDefault();

        public override void Initialize()
        {
            var fileOperations = ((Privobex.Extensibility.Agents.Agent)this.Agent).GetService<IFileOperationsExecuter>();
            // The target is created first so clearing it cannot fail on a missing folder. Only the
            // default target is emptied; an overridden target keeps its existing contents.
            Privobex.Agents.FileOperationsExecuter.CreateDirectory(fileOperations, this.TargetDirectory);
            if (string.IsNullOrEmpty(this.targetOverride))
            {
                Privobex.Agents.FileOperationsExecuter.ClearDirectory(fileOperations, this.TargetDirectory);
            }
            // The temporary folder is always created and emptied, whatever overrides are set.
            Privobex.Agents.FileOperationsExecuter.CreateDirectory(fileOperations, this.TempDirectory);
            Privobex.Agents.FileOperationsExecuter.ClearDirectory(fileOperations, this.TempDirectory);
        }
        public override void Cleanup()
        {
            var fileOperations = ((Privobex.Extensibility.Agents.Agent)this.Agent).GetService<IFileOperationsExecuter>();
            Privobex.Agents.FileOperationsExecuter.ClearDirectory(fileOperations, this.TempDirectory);
            // With both overrides set, cleanup stops after clearing the temporary folder.
            if (string.IsNullOrEmpty(this.sourceOverride) || string.IsNullOrEmpty(this.targetOverride))
            {
                var entryResult = fileOperations.GetDirectoryEntry(new GetDirectoryEntryCommand { Path = this.TargetDirectory, Recurse = true, IncludeRootPath = true });
                // An empty target leaves the source untouched.
                if (entryResult.Entry.Files.Any() || entryResult.Entry.SubDirectories.Any())
                {
                    if (string.IsNullOrEmpty(this.sourceOverride))
                    {
                        // The source is removed before the target is moved onto its path.
                        Privobex.Agents.FileOperationsExecuter.DeleteDirectories(fileOperations, new[] { this.SourceDirectory });
                    }
                    if (string.IsNullOrEmpty(this.targetOverride))
                    {
                        Privobex.Agents.FileOperationsExecuter.MoveDirectory(fileOperations, this.TargetDirectory, this.SourceDirectory);
                    }
                }
            }
        }
    }
}
