/*
 * Derives an agent-based action's working directories from the base working directory reported by
 * the server's agent. The layout is base/_A{application}/_S{deployable} with SRC, WRK and TMP
 * beneath it. The agent is created from the server id on first use and is disposed with the
 * context only if it was created. Every path property asks the agent again for its base directory
 * and separator, so each read talks to the agent.
 */
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Windows.ServiceApplication.Util;
using System;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter.PlanExecuter2
{
    internal sealed class AgentBasedActionExecutionContext : ActionExecutionContext, IAgentBasedActionExecutionContext
    {
        private readonly Lazy<AgentBase> getAgent;

        public AgentBasedActionExecutionContext(BmExecuterContext outerContext, string overriddenSourceDirectory, string overriddenTargetDirectory) : base(outerContext)
        {
            this.getAgent = new Lazy<AgentBase>(() => GetAgent(this.ServerId));
            this.OverriddenSourceDirectory = overriddenSourceDirectory;
            this.OverriddenTargetDirectory = overriddenTargetDirectory;
        }

        /// <summary>
        /// Hides the nullable base ServerId so that the agent lookup and the log lines see 0 when
        /// the outer context has no server.
        /// </summary>
        public new int ServerId => base.ServerId ?? 0;

        public AgentBase Agent => this.getAgent.Value;
        public string OverriddenSourceDirectory { get; }
        public string OverriddenTargetDirectory { get; }

        public string BaseWorkingDirectory
        {
            get
            {
                return this.Agent.GetService<IFileOperationsExecuter>().GetBaseWorkingDirectory();
            }
        }

        public string ApplicationDirectory
        {
            get
            {
                var dirSep = this.Agent.GetService<IFileOperationsExecuter>().GetDirectorySeparator();

                // For application 12 the last segment is _A12, and the agent's separator is
                // appended so the value ends with it.
                var nsPath = Path2.Combine(dirSep, this.BaseWorkingDirectory, "_A" + this.ApplicationId);
                return nsPath + dirSep;
            }
        }

        public string DeployableDirectory
        {
            get
            {
                var nsPath = this.ApplicationDirectory;
                // A missing deployable falls back to _S0, so every execution of one application
                // without a deployable uses the same directory.
                var endPath = "_S" + (this.DeployableId ?? 0);
                return Path2.Combine(nsPath, endPath);
            }
        }
        public string SourceDirectory
        {
            get
            {
                // SRC is used only when neither directory is overridden; overriding just the
                // target makes the source resolve from a null override, which gives WRK itself.
                if (string.IsNullOrEmpty(this.OverriddenSourceDirectory) && string.IsNullOrEmpty(this.OverriddenTargetDirectory))
                    return Path2.Combine(this.DeployableDirectory, "SRC");
                else
                    return this.GetSourceOrTargetDirectory(this.OverriddenSourceDirectory);
            }
        }
        public string TargetDirectory
        {
            get { return this.GetSourceOrTargetDirectory(this.OverriddenTargetDirectory); }
        }
        public string TempDirectory
        {
            get { return Path2.Combine(this.DeployableDirectory, "TMP"); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.getAgent.IsValueCreated)
                    this.getAgent.Value.Dispose();
            }
        }

        /// <summary>
        /// Paths starting with ~\ or ~/ are relative to the application directory, so ~/shared
        /// becomes the _A12 directory plus "shared"; any other path is relative to
        /// DeployableDirectory/WRK, and null or empty gives WRK itself.
        /// </summary>
        private string GetSourceOrTargetDirectory(string path)
        {
            if ((path?.StartsWith(@"~\")).GetValueOrDefault() || (path?.StartsWith("~/")).GetValueOrDefault())
                return Path2.Combine(this.ApplicationDirectory, path.Substring(2));

            var basePath = Path2.Combine(this.DeployableDirectory, "WRK");
            if (!string.IsNullOrEmpty(path))
                basePath = Path2.Combine(basePath, path);

            return basePath;
        }
    }
}
