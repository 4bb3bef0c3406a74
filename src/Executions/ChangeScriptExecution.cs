/*
 * Runs an execution's database change scripts as a job on a remote agent, writing its log into a
 * root scope with one child scope per script and reporting progress. ExecuteAsync opens the root
 * scope, checks the target server and script list, resolves the listed script ids against the
 * application's scripts, rebuilds the connection provider from stored XML and checks any
 * environment restriction before starting the job. The job's events open and close per-script
 * scopes, route messages into them and advance the counter that GetStatus reads. Each Log call may
 * raise highestLevel, and the finally block turns that level into the execution's final status.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DatabaseConnections;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility.DatabaseConnections;
using Privobex.Serialization;
using ChangeScript = Privobex.BuildMaster.DatabaseConnections.ExecuteChangeScriptsJob.ChangeScript2;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class ChangeScriptExecution : ActiveExecution
    {
        private DatabaseChangeScriptExecutions_Extended exec;
        private CancellationTokenSource tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Most severe level passed to Log so far; it is only ever raised, and the finally block of
        /// ExecuteAsync maps it to the final status.
        /// </summary>
        private MessageLevel highestLevel;
        /// <summary>
        /// Serializes the job's event handlers so that opening, completing and logging into the
        /// current scope cannot interleave.
        /// </summary>
        private object logLock = new object();
        private int rootScopeSequence;
        /// <summary>
        /// Null between scripts; messages logged then fall back to the root scope.
        /// </summary>
        private int? currentScopeSequence;
        private int changeScriptCount;
        /// <summary>
        /// Count of scripts finished so far, raised by Job_ChangeScriptExecuted and compared with
        /// changeScriptCount by GetStatus.
        /// </summary>
        private int currentChangeScript;
        private string currentScriptName;

        public ChangeScriptExecution(DatabaseChangeScriptExecutions_Extended exec)
        {
            this.exec = exec;
        }

        public override string Description => "Execute " + this.exec.Application_Name + " change scripts";

        /// <summary>
        /// Copies the fields into locals once, because the job's event handlers can change them
        /// during this call.
        /// </summary>
        public override ActiveExecutionStatus GetStatus()
        {
            int total = this.changeScriptCount;
            int current = this.currentChangeScript;
            string name = this.currentScriptName;

            // Both counters start at zero, so this reports 100 with no operation both before the
            // script list is counted and after the last script finishes.
            if (current >= total)
            {
                return new ActiveExecutionStatus(null, 100);
            }

            // The cast truncates: 2 of 5 gives 40, and 2 of 3 gives 66.
            int percent = (int)(100 * ((double)current / total));

            // The name stays null until the first script starts.
            if (name == null)
            {
                return new ActiveExecutionStatus(new OperationStatus("Execute change scripts"), percent);
            }
            else
            {
                return new ActiveExecutionStatus(
                    new OperationStatus(
                        new RichDescription("Execute ", new Hilite(name)).ToHtml()
                    ),
                    percent
                );
            }
        }
        public override void Cancel()
        {
            // The token is passed to the remote job, which then ends with an exception that
            // HandleException logs as a cancellation.
            this.tokenSource?.Cancel();
        }
        public override async Task ExecuteAsync()
        {
            // Root scope with an empty name and no parent; any message logged outside a per-script
            // scope goes here.
            this.rootScopeSequence = DB.Executions_CreateLogScope(this.exec.Execution_Id, PrivobexLib.UTF8Encoding.GetBytes(string.Empty), null, DateTime.UtcNow).Value;

            try
            {
                if (this.exec.Server_Id == null)
                {
                    this.Log(this.rootScopeSequence, MessageLevel.Error, "Execution does not have a target server.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(this.exec.ScriptIds_Csv))
                {
                    this.Log(this.rootScopeSequence, MessageLevel.Warning, "Execution does not have any change scripts to run.");
                    return;
                }

                // Splits the CSV, skips blank entries, trims and parses each id, and drops ids
                // that do not parse or match a script of the application. For example, "5, x,3"
                // keeps ids 5 and 3, and an id listed twice yields its script twice. Results are
                // ordered by release number, then by name.
                var scripts =
                           from i in this.exec.ScriptIds_Csv?.Split(',') ?? new string[0]
                           where !string.IsNullOrWhiteSpace(i)
                           select new
                           {
                               Id = i,
                               ScriptId = AH.ParseInt(i.Trim())
                           }
                       into entry
                           where entry.ScriptId.HasValue
                           join s in DB.DatabaseChangeScripts_GetChangeScripts(this.exec.Application_Id, null, true) on entry.ScriptId.Value equals s.Script_Id
                       orderby s.Numeric_Release_Number, s.Script_Name
                       select s;

                // Materialized once so the count and the job use the same scripts.
                var scriptList = scripts.ToList();
                // Reached when every listed id failed to parse or matched no script.
                if (scriptList.Count == 0)
                {
                    this.Log(this.rootScopeSequence, MessageLevel.Warning, "Execution does not have any change scripts to run.");
                    return;
                }

                this.changeScriptCount = scriptList.Count;

                this.Log(this.rootScopeSequence, MessageLevel.Debug, "Initializing database connection...");
                var databaseConnection = DB.DatabaseConnections_GetConnection(this.exec.DatabaseConnection_Id);
                // The provider type is taken from the stored configuration and logged next.
                var provider = (DatabaseConnection)Persistence.DeserializeFromPersistedObjectXml(databaseConnection.DatabaseConnection_Configuration);
                this.Log(this.rootScopeSequence, MessageLevel.Debug, "Database connection is " + provider.GetType().FullName);

                this.Log(this.rootScopeSequence, MessageLevel.Debug, "Conneting to server " + this.exec.Server_Name + "...");
                // The using block disposes the agent once the job finishes or fails.
                using (var agent = BuildMasterAgent.Create(this.exec.Server_Id.Value))
                {
                    var executer = agent.TryGetService<IRemoteJobExecuter>();
                    if (executer == null)
                    {
                        this.Log(this.rootScopeSequence, MessageLevel.Error, "Server " + this.exec.Server_Name + " does not have a hosted agent.");
                        return;
                    }

                    // When restricted, the target server must be active and in the connection's
                    // environment.
                    if (databaseConnection.RestrictEnvironment_Indicator)
                    {
                        this.Log(this.rootScopeSequence, MessageLevel.Debug, "Verifying environment compatibility...");

                        bool hasCompatibleServer = SDK.GetServersInEnvironment(databaseConnection.Environment_Id)
                            .Where(s => s.Active)
                            .Any(s => s.Id == this.exec.Server_Id.Value);
                        if (!hasCompatibleServer)
                        {
                            this.Log(this.rootScopeSequence, MessageLevel.Error, $"Specified database connection is configured to restrict executions to the {databaseConnection.Environment_Name} environment, and {this.exec.Server_Name} is not associated with that environment.");
                            return;
                        }
                    }

                    this.Log(this.rootScopeSequence, MessageLevel.Debug, "Connected to server, starting remote job...");

                    // The scripts go to the job in the order the query sorted them.
                    var job = new ExecuteChangeScriptsJob
                    {
                        Provider = provider,
                        InitializeDatabase = true,
                        ChangeScripts = scriptList.Select(s => new ChangeScript
                        {
                            Script_Id = s.Script_Id,
                            Numeric_Release_Number = s.Numeric_Release_Number,
                            Script_Text = s.Script_Text,
                            Script_Name = s.Script_Name,
                            Script_Guid = s.Script_Guid
                        }).ToArray()
                    };
                    // Handlers are attached before the job starts so no event is missed.
                    job.MessageLogged += this.Job_MessageLogged;
                    job.ChangeScriptExecuting += this.Job_ChangeScriptExecuting;
                    job.ChangeScriptExecuted += this.Job_ChangeScriptExecuted;
                    await executer.ExecuteJobAsync(job, this.tokenSource.Token);
                }
            }
            catch (AggregateException aex)
            {
                // Only the first inner exception is logged.
                this.HandleException(aex.InnerException);
            }
            catch (Exception ex)
            {
                this.HandleException(ex);
            }
            finally
            {
                // Runs after early returns as well, so every path completes the execution. For
                // example, a run whose worst message is a warning completes as Warning.
                var finalStatus =
                this.highestLevel >= MessageLevel.Error ? ExecutionStatus.Error :
                    this.highestLevel >= MessageLevel.Warning ? ExecutionStatus.Warning :
                        ExecutionStatus.Normal;

                DB.Executions_CompleteExecution(
                    this.exec.Execution_Id,
                    finalStatus
                );
            }
        }

        private void HandleException(Exception ex)
        {
            // Cancellation is logged at Error level, so a canceled run completes as Error.
            if (ex is OperationCanceledException)
            {
                this.Log(this.rootScopeSequence, MessageLevel.Error, "Change script execution was canceled.");
            }
            else
            {
                this.Log(this.rootScopeSequence, MessageLevel.Error, "Unhandled exception: " + ex.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the token source that Cancel signals.
            this.tokenSource.Dispose();
            base.Dispose(disposing);
        }
        private void Log(int scopeSequence, MessageLevel level, string message)
        {
            // Raises highestLevel before writing, so every message counts toward the final status.
            if (this.highestLevel < level)
                this.highestLevel = level;
            DB.Executions_AddLogEntry(this.exec.Execution_Id, scopeSequence, (int)level, PrivobexLib.UTF8Encoding.GetBytes(message), DateTime.UtcNow);
        }

        #region Event handlers

        /// <summary>
        /// Opens a child scope under the root, named after the script, and makes it current so the
        /// script's messages are grouped there.
        /// </summary>
        private void Job_ChangeScriptExecuting(object sender, ChangeScriptEventArgs e)
        {
            lock (this.logLock)
            {
                Interlocked.Exchange(ref this.currentScriptName, e.ScriptName);

                this.currentScopeSequence = DB.Executions_CreateLogScope(
                    this.exec.Execution_Id,
                    PrivobexLib.UTF8Encoding.GetBytes(e.ScriptName),
                    this.rootScopeSequence,
                    DateTime.UtcNow
                );
            }
        }
        private void Job_ChangeScriptExecuted(object sender, ChangeScriptEventArgs e)
        {
            // Progress advances outside the lock; GetStatus only reads this field.
            Interlocked.Increment(ref this.currentChangeScript);

            lock (this.logLock)
            {
                // Completes the script's scope and clears it, so later messages go to the root
                // scope.
                if (this.currentScopeSequence != null)
                {
                    DB.Executions_CompleteLogScope(
                        this.exec.Execution_Id,
                        this.currentScopeSequence,
                        DateTime.UtcNow
                    );

                    this.currentScopeSequence = null;
                }
            }
        }
        private void Job_MessageLogged(object sender, LogMessageEventArgs e)
        {
            lock (this.logLock)
            {
                // Uses the current script's scope if one is open, otherwise the root scope.
                this.Log(this.currentScopeSequence ?? this.rootScopeSequence, e.Level, e.Message);
            }
        }

        #endregion
    }
}
