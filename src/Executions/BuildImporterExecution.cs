/*
 * Runs one build importer for an execution record and records the outcome. The constructor
 * rebuilds the importer from its persisted XML configuration and opens a log scope for the
 * execution. ExecuteAsync then runs the import on a long-running task and passes each message the
 * importer logs into that scope. The highest message level seen sets the completion status. The
 * class also acts as the importer's own context: it reports the execution's application, release,
 * build, environment and promotion, and returns null for server, deployable, server role and
 * project.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.BuildImporters;
using Privobex.Diagnostics;
using Privobex.Extensibility.VariableFunctions;
using Privobex.PrivobexLib;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class BuildImporterExecution : ActiveExecution, IBuildImporterContext
    {
        private readonly BuildExecutions_Extended exec;
        private readonly BuildImporterBase importer;
        private readonly int logScope;
        /// <summary>
        /// Starts at the enum's default value and only ever rises; it is read once, in the finally
        /// block of ExecuteAsync.
        /// </summary>
        private MessageLevel highestLevel;

        public BuildImporterExecution(BuildExecutions_Extended exec)
        {
            this.exec = exec;
            this.importer = (BuildImporterBase)Persistence.DeserializeFromPersistedObjectXml(exec.BuildImporter_Configuration);

            // The scope is opened here, before ExecuteAsync, so every message from the import,
            // including an unhandled exception, lands in this one scope under the execution id.
            this.logScope = DB.Executions_CreateLogScope(exec.Execution_Id, new byte[0], null, DateTime.UtcNow, null).Value;
        }

        public override string Description => "Running build importer";

        int? IGenericBuildMasterContext.ApplicationGroupId => this.exec.ApplicationGroup_Id;
        int? IGenericBuildMasterContext.ApplicationId => this.exec.Application_Id;
        int IBuildImporterContext.ApplicationId => this.exec.Application_Id;
        string IGenericBuildMasterContext.BuildNumber => this.exec.Build_Number;
        int? IGenericBuildMasterContext.DeployableId => null;
        int? IVariableFunctionContext.EnvironmentId => this.exec.Environment_Id;
        int? IVariableFunctionContext.ExecutionId => this.exec.Execution_Id;
        int? IGenericBuildMasterContext.PromotionId => this.exec.Promotion_Id;
        string IGenericBuildMasterContext.ReleaseNumber => this.exec.Release_Number;
        int? IVariableFunctionContext.ServerId => null;
        int? IGenericBuildMasterContext.ServerRoleId => null;
        int? IVariableFunctionContext.ProjectId => null;
        System.Threading.CancellationToken IVariableFunctionContext.CancellationToken => System.Threading.CancellationToken.None;

        public override void Cancel()
        {
        }

        public override async Task ExecuteAsync()
        {
            // Subscribing before the import starts means messages logged from the very first step
            // are captured.
            this.importer.MessageLogged += this.Importer_MessageLogged;

            try
            {
                await Task.Factory.StartNew(
                    () => this.importer.Import(this),
                    TaskCreationOptions.LongRunning
                );
            }
            catch (Exception ex)
            {
                // The exception goes through the same handler as importer messages, so it is
                // logged and raises highestLevel to Error, which makes the completed status Error.
                this.Importer_MessageLogged(null, new LogMessageEventArgs(MessageLevel.Error, "Unhandled exception during import: " + ex));
            }
            finally
            {
                // Runs even when the import throws. For example, a run that logged only warnings
                // completes as Warning, and a single error anywhere completes as Error.
                DB.Executions_CompleteExecution(
                    this.exec.Execution_Id,
                    this.highestLevel >= MessageLevel.Error ? ExecutionStatus.Error
                    : this.highestLevel >= MessageLevel.Warning ? ExecutionStatus.Warning
                    : ExecutionStatus.Normal
                );

                CompletePromotion(this.exec);
            }
        }

        public override ActiveExecutionStatus GetStatus() => new ActiveExecutionStatus(new OperationStatus("Importing build"), null);

        private void Importer_MessageLogged(object sender, LogMessageEventArgs e)
        {
            // The comparison only ever raises the level, so a later Information message cannot
            // hide an earlier Warning.
            if (e.Level >= this.highestLevel)
                this.highestLevel = e.Level;

            // The message text is stored as bytes in the scope created by the constructor, with a
            // level code taken from the enum's integer value.
            DB.Executions_AddLogEntry(this.exec.Execution_Id, this.logScope, (int)e.Level, UTF8Encoding.GetBytes(e.Message), DateTime.UtcNow, null);
        }
    }
}
