/*
 * Runs one legacy action against a prepared context. The constructor subscribes to the action's
 * log events, Initialize prepares the agent working directories, and Execute loads an extension
 * configuration and then calls the action's non-public ExecuteInternal through reflection.
 * Messages from the action and from the host itself are raised again through MessageLogged. A
 * subscriber attached before Initialize also receives the directory setup messages.
 * DeploymentPlanExecuter2 calls Initialize before Execute.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Configurers.Extension;
using Privobex.BuildMaster.Windows.ServiceApplication.Util;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter.PlanExecuter2
{
    internal sealed class ActionExecutionHost : IDisposable, ILogger
    {
        private readonly int logSequence;
        private readonly UTF8Encoding utf8 = new UTF8Encoding(false);
        private readonly ActionExecutionContext actionContext;
        private readonly int? configurerProfileId;
        private ActionBase action;
        private bool disposed;

        public ActionExecutionHost(ActionExecutionContext context, ActionBase action)
        {
            this.actionContext = context;
            this.action = action;
            // Every message the action logs passes through Action_LogReceived to MessageLogged.
            action.LogReceived += this.Action_LogReceived;
        }
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public void Initialize()
        {
            // Only agent-based actions get directory setup; the cast below throws
            // InvalidCastException unless the caller built an AgentBasedActionExecutionContext for
            // such an action.
            if (this.action is AgentBasedActionBase agentBasedAction)
            {
                var typedContext = (AgentBasedActionExecutionContext)this.actionContext;
                var tempDir = typedContext.TempDirectory;
                var sourceDir = typedContext.SourceDirectory;
                var targetDir = typedContext.TargetDirectory;

                var fileOps = typedContext.Agent.GetService<IFileOperationsExecuter>();
                // The temp directory is deleted and recreated so each run starts with it empty;
                // source and target are only created, so anything they already hold is kept.
                fileOps.DeleteDirectories(new[] { tempDir });
                fileOps.CreateDirectory(tempDir);
                fileOps.CreateDirectory(sourceDir);
                fileOps.CreateDirectory(targetDir);

                // With no overrides, SourceDirectory is DeployableDirectory/SRC and
                // TargetDirectory is DeployableDirectory/WRK; the existing WRK content is moved
                // into SRC and an empty WRK is created, so the earlier output becomes the action's
                // input.
                if (string.IsNullOrEmpty(agentBasedAction.OverriddenSourceDirectory) && string.IsNullOrEmpty(agentBasedAction.OverriddenTargetDirectory))
                {
                    this.Log(MessageLevel.Debug, "Source and target directory are the same; splitting...");
                    fileOps.DeleteDirectories(new[] { sourceDir });
                    fileOps.MoveDirectory(targetDir, sourceDir);
                    fileOps.CreateDirectory(targetDir);
                }

                // The name is used only in the log line; FirstOrDefault with ?. leaves it null
                // when no server row comes back, and typedContext.ServerId is 0 when the outer
                // context has no server.
                var serverName = StoredProcs.Environments_GetServer(typedContext.ServerId, 0).Execute().Servers.FirstOrDefault()?.Server_Name;

                this.Log(MessageLevel.Debug, "AgentBasedAction initialization complete:");
                this.Log(MessageLevel.Debug, "  Temp Directory: " + tempDir);
                this.Log(MessageLevel.Debug, "  Source Directory: " + sourceDir);
                this.Log(MessageLevel.Debug, "  Target Directory: " + targetDir);
                this.Log(MessageLevel.Debug, $"  Server: {serverName} (Id: {typedContext.ServerId})");
            }
        }

        public bool Execute()
        {
            ExtensionConfigurerBase configurer = this.GetExtensionConfigurer();
            // ExecuteInternal is looked up by name among the non-public instance members of
            // ActionBase and given the context, the configurer (possibly null) and two false
            // flags; its boolean result is unboxed, and an exception thrown inside it arrives
            // wrapped in TargetInvocationException.
            return (bool)typeof(ActionBase).GetMethod("ExecuteInternal", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this.action, new object[] { actionContext, configurer, false, false });
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        public void Log(MessageLevel logLevel, string message)
        {
            var logEvent = this.MessageLogged;
            if (logEvent != null)
                logEvent(this, new LogMessageEventArgs(logLevel, message));
        }

        /// <summary>
        /// Only sets the flag; the action context is disposed separately by the code that created
        /// it.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && !this.disposed)
            {
                this.disposed = true;
            }
        }
        private void Action_LogReceived(object sender, LogReceivedEventArgs e)
        {
            this.Log(e.LogLevel, e.Message);
        }

        /// <summary>
        /// A profile id held by the host wins, otherwise the record marked default for the
        /// configurer type is used. Example: records 4 (default) and 7 with no profile id select 4,
        /// and with a profile id of 7 record 7 is deserialized. Null comes back when the assembly
        /// has no configurer attribute, when no id is found, or when the id matches no record.
        /// </summary>
        private ExtensionConfigurerBase GetExtensionConfigurer()
        {
            var attrib = this.action.GetType().Assembly.GetCustomAttribute<ExtensionConfigurerAttribute>();
            if (attrib == null)
                return null;

            // Configurations are keyed by the configurer's full type name, a comma and the simple
            // name of its assembly, for example "Ns.MyConfigurer,MyExtension", with no space after
            // the comma.
            var configurations = StoredProcs.ExtensionConfiguration_GetConfigurations(attrib.ExtensionConfigurerType.FullName + "," + attrib.ExtensionConfigurerType.Assembly.GetName().Name).Execute();
            var extensionConfiguration = configurations.FirstOrDefault(p => p.Default_Indicator == YN.Yes);
            var configId = this.configurerProfileId ?? extensionConfiguration?.ExtensionConfiguration_Id;

            if (!configId.HasValue)
                return null;

            var configRecord = configurations.FirstOrDefault(p => p.ExtensionConfiguration_Id == configId);
            if (configRecord == null)
                return null;

            return (ExtensionConfigurerBase)Persistence.DeserializeFromPersistedObjectXml(configRecord.Extension_Configuration);
        }
    }
}
