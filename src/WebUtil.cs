/*
 * Hosts the service side of a message channel by creating a server messenger on a given endpoint
 * and binding each incoming message type to a handler. Most handlers turn messages into calls on
 * the task runner manager, which runs named runners once, reports their status or exposes the
 * execution dispatcher. InitializeAndStartServiceMessenger must be called first, because the
 * messenger field and the manager property are set only there and the other members rely on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions;
using Privobex.BuildMaster.Windows.ServiceApplication.Issues;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Messaging;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal static class WebUtil
    {
        // Begin Service Messenger code...
        
        private static ServiceMessenger messenger;

        private static TaskRunnerManager ExecuterManager { get; set; }
        
        public static void InitializeAndStartServiceMessenger(string endpoint, TaskRunnerManager executerManager)
        {
            // The manager is stored before the messenger starts, so handlers called for incoming
            // messages already find it.
            ExecuterManager = executerManager;
            messenger = ServiceMessenger.CreateServer(endpoint);

            messenger.AddHandler(new Action<ReapplyConfigurationMessage>(HandleReapplyConfiguration));
            messenger.AddHandler(new Action<RunExecuterMessage>(HandleRunExecuter));
            messenger.AddHandler(new Action<EnableServiceLoggingMessage>(HandleEnableServiceLogging));
            messenger.AddHandler(new Func<GetExecutionStatusMessage, ActiveExecutionStatus>(HandleGetExecutionStatus));
            messenger.AddHandler(new Func<GetExecuterStatusMessage, IReadOnlyCollection<TaskRunnerStatus>>(HandleGetExecuterStatus));
            messenger.AddHandler(new Action<RecheckDatabaseConnectionMessage>(HandleRecheckDatabaseConnection));
            messenger.AddHandler(new Action<RunPromotionRequirementVerifierExecuterMessage>(HandleRunPromotionRequirementVerifierExecuter));
            messenger.AddHandler(new Action<RunIssueSourceExecutionMessage>(HandleRunIssueSourcePullExecuter));
            messenger.AddHandler(new Action<RunRepositoryMonitorMessage>(HandleRunRepositoryMonitorExecuter));
            messenger.AddHandler(new Action<RestartServiceMessage>(HandleRestartService));

            messenger.Start();
        }

        public static void SendMessage(ServiceMessageBase message)
        {
            // A null message is rejected before sending, while errors from the messenger itself
            // are logged as warnings and not passed to the caller.
            if (message == null)
                throw new ArgumentNullException("message");

            try
            {
                messenger.SendMessage(message);
            }
            catch (Exception ex)
            {
                Logger.Warning("Messenger send error: " + ex);
            }
        }
        
        // End Service Messenger code...

        /// <summary>
        /// Schedules a once task to run the specified executer.
        /// </summary>
        /// <param name="executerName">Name of executer to run.</param>
        public static void RunExecuter(string executerName)
        {
            RunExecuter(executerName, null);
        }

        /// <summary>
        /// Schedules a once task to run the specified executer.
        /// </summary>
        /// <param name="executerName">Name of executer to run.</param>
        /// <param name="arguments">Arguments to pass to the executer.</param>
        public static void RunExecuter(string executerName, object arguments)
        {
            // The returned task is not awaited, so the caller returns right away and a failure of
            // the run does not surface here.
            ExecuterManager.RunOnceAsync(executerName, arguments);
        }

        #region Message Handlers

        private static void HandleReapplyConfiguration(ReapplyConfigurationMessage message)
        {
            BuildMasterConfig.InvalidateCache();
        }
        private static void HandleEnableServiceLogging(EnableServiceLoggingMessage message)
        {
            PipeMessenger.Instance.KeepAlive();
        }

        private static void HandleRunExecuter(RunExecuterMessage message)
        {
            RunExecuter(message.Name, null);
        }

        private static void HandleRunPromotionRequirementVerifierExecuter(RunPromotionRequirementVerifierExecuterMessage message)
        {
            RunExecuter("Pipeline Stage Validator", message.BuildId);
        }

        private static void HandleRunIssueSourcePullExecuter(RunIssueSourceExecutionMessage message)
        {
            // Runs the issue source execution on the thread pool and discards the task, so the
            // handler returns at once; its ids come straight from the message.
            _ = Task.Run(() => new IssueSourceExecution
            {
                IssueSourceId = message.IssueSourceId,
                ApplicationId = message.ApplicationId,
                ReleaseId = message.ReleaseId
            }.ExecuteAsync());
        }

        private static void HandleRunRepositoryMonitorExecuter(RunRepositoryMonitorMessage message)
        {
            // Calls the manager directly rather than through RunExecuter, with the same effect:
            // the named runner runs once with the message's id.
            ExecuterManager.RunOnceAsync("Repository Monitor", message.Id);
        }

        private static void HandleRestartService(RestartServiceMessage message)
        {
            BuildMasterService.Instance.Restart();
        }

        private static ActiveExecutionStatus HandleGetExecutionStatus(GetExecutionStatusMessage message)
        {
            try
            {
                // Looks up the runner registered as Execution Dispatcher; the cast fails if that
                // name maps to another runner type.
                return ((ExecutionDispatcherRunner)ExecuterManager["Execution Dispatcher"]).GetExecutionStatus(message.ExecutionId);
            }
            catch
            {
                // Any error, including a failed lookup or cast, gives the sender null instead of a
                // status.
                return null;
            }
        }

        private static IReadOnlyCollection<TaskRunnerStatus> HandleGetExecuterStatus(GetExecuterStatusMessage message)
        {
            return ExecuterManager.GetStatus();
        }

        private static void HandleRecheckDatabaseConnection(RecheckDatabaseConnectionMessage message)
        {
            try
            {
                // Reading the configuration values only probes the database connection; the value
                // itself is never used.
                var db = new Context(false);
                var config = db.Configuration_GetValues().FirstOrDefault();
            }
            catch
            {
                // On any failure nothing is sent, so the sender gets no reply rather than an error
                // message.
                return;
            }

            // Sent straight on the messenger, so unlike SendMessage a send error here is not
            // caught and logged.
            messenger.SendMessage(new DatabaseOkMessage());
        }
        #endregion
    }
}
