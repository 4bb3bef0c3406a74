// Stand-in for the outside database-connection extensions and change-script agent job: the connection contract, one plain connection recording each script it runs in a folder, and the job.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Extensibility.DatabaseConnections;
using Privobex.Serialization;

namespace Privobex.Extensibility.DatabaseConnections
{
    public abstract class DatabaseConnection
    {
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        /// <summary>Prepares the database to track change scripts; does nothing when it already does.</summary>
        public abstract Task InitializeDatabaseAsync(CancellationToken cancellationToken);
        /// <summary>The GUIDs of the change scripts already run.</summary>
        public abstract Task<ISet<Guid>> GetExecutedScriptsAsync(CancellationToken cancellationToken);
        /// <summary>Runs the script and records it as run.</summary>
        public abstract Task ExecuteChangeScriptAsync(int scriptId, Guid scriptGuid, string scriptName, string scriptText, CancellationToken cancellationToken);

        protected void Log(MessageLevel level, string message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(level, message));
    }

    /// <summary>
    /// Plain connection: the "database" is the folder <see cref="FolderPath"/>. Each script run is written there as
    /// NNNN-Name.sql (NNNN counting from 0001 in run order) and appended to changescripts.log as a tab-separated line:
    /// sequence, script id, script GUID, script name, UTC time. A script whose GUID is in the log is not run again.
    /// </summary>
    public sealed class FolderDatabaseConnection : DatabaseConnection
    {
        public const string HistoryFileName = "changescripts.log";

        [Persistent]
        public string FolderPath { get; set; }

        private string HistoryPath => Path.Combine(this.GetFolder(), HistoryFileName);

        public override Task InitializeDatabaseAsync(CancellationToken cancellationToken)
        {
            var folder = this.GetFolder();
            if (!File.Exists(this.HistoryPath))
            {
                this.Log(MessageLevel.Information, "Initializing change script history in " + folder + "...");
                Directory.CreateDirectory(folder);
                File.WriteAllText(this.HistoryPath, string.Empty);
            }

            return Task.CompletedTask;
        }

        public override Task<ISet<Guid>> GetExecutedScriptsAsync(CancellationToken cancellationToken)
        {
            if (!File.Exists(this.HistoryPath))
                throw new InvalidOperationException("The database at " + this.GetFolder() + " is not initialized for change scripts.");

            ISet<Guid> executed = new HashSet<Guid>(this.ReadHistory().Select(p => Guid.Parse(p[2])));
            return Task.FromResult(executed);
        }

        public override Task ExecuteChangeScriptAsync(int scriptId, Guid scriptGuid, string scriptName, string scriptText, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sequence = this.ReadHistory().Count + 1;
            var safeName = new string((scriptName ?? string.Empty).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            File.WriteAllText(Path.Combine(this.GetFolder(), $"{sequence:D4}-{safeName}.sql"), scriptText ?? string.Empty, new UTF8Encoding(false));
            File.AppendAllText(this.HistoryPath, string.Join("\t", sequence, scriptId, scriptGuid, scriptName, DateTime.UtcNow.ToString("o")) + Environment.NewLine);
            return Task.CompletedTask;
        }

        private List<string[]> ReadHistory() => File.ReadAllLines(this.HistoryPath).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Split('\t')).ToList();

        private string GetFolder()
        {
            if (string.IsNullOrWhiteSpace(this.FolderPath))
                throw new InvalidOperationException("The database connection has no FolderPath.");
            return Path.GetFullPath(this.FolderPath);
        }
    }
}

namespace Privobex.BuildMaster.DatabaseConnections
{
    public sealed class ChangeScriptEventArgs : EventArgs
    {
        public ChangeScriptEventArgs(string scriptName) => this.ScriptName = scriptName;

        public string ScriptName { get; }
    }

    /// <summary>
    /// Agent job: runs the change scripts, in the order given, that the connection has not run yet; stops at the first
    /// script that fails.
    /// </summary>
    public sealed class ExecuteChangeScriptsJob : RemoteJob
    {
        public DatabaseConnection Provider { get; set; }
        public bool InitializeDatabase { get; set; }
        public ChangeScript2[] ChangeScripts { get; set; }

        public event EventHandler<LogMessageEventArgs> MessageLogged;
        public event EventHandler<ChangeScriptEventArgs> ChangeScriptExecuting;
        public event EventHandler<ChangeScriptEventArgs> ChangeScriptExecuted;

        public override async Task<object> ExecuteAsync(CancellationToken cancellationToken)
        {
            if (this.Provider == null)
                throw new InvalidOperationException("No database connection was given to the change-script job.");

            EventHandler<LogMessageEventArgs> relay = (s, e) => this.MessageLogged?.Invoke(this, e);
            this.Provider.MessageLogged += relay;
            try
            {
                if (this.InitializeDatabase)
                    await this.Provider.InitializeDatabaseAsync(cancellationToken);

                var executed = await this.Provider.GetExecutedScriptsAsync(cancellationToken);
                foreach (var script in this.ChangeScripts ?? new ChangeScript2[0])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (executed.Contains(script.Script_Guid))
                    {
                        this.Log(MessageLevel.Debug, $"Script {script.Script_Name} was already executed; skipping.");
                        continue;
                    }

                    this.ChangeScriptExecuting?.Invoke(this, new ChangeScriptEventArgs(script.Script_Name));
                    try
                    {
                        this.Log(MessageLevel.Information, $"Executing script {script.Script_Name}...");
                        await this.Provider.ExecuteChangeScriptAsync(script.Script_Id, script.Script_Guid, script.Script_Name, script.Script_Text, cancellationToken);
                        executed.Add(script.Script_Guid);
                        this.Log(MessageLevel.Information, $"Script {script.Script_Name} executed.");
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        this.Log(MessageLevel.Error, $"Script {script.Script_Name} failed: {ex.Message}");
                        return null;
                    }
                    finally
                    {
                        this.ChangeScriptExecuted?.Invoke(this, new ChangeScriptEventArgs(script.Script_Name));
                    }
                }

                return null;
            }
            finally
            {
                this.Provider.MessageLogged -= relay;
            }
        }

        private void Log(MessageLevel level, string message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(level, message));

        public sealed class ChangeScript2
        {
            public int Script_Id { get; set; }
            public long Numeric_Release_Number { get; set; }
            public string Script_Name { get; set; }
            public string Script_Text { get; set; }
            public Guid Script_Guid { get; set; }
        }
    }
}
