// Tests of the agent-based runners (Server Checker, Repository Monitor, Update Checker, Infrastructure Sync), each through its own pass.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Web.ExtensionDownloader;
using Privobex.Diagnostics;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Tests
{
    /// <summary>
    /// Tests sharing the "DataStore" collection never run in parallel with each other, which
    /// matters because every test here sets process-wide state: LocalMachine.AgentsRoot,
    /// BuildMasterAgent.DefaultBaseWorkingDirectory, the store opened by DataStore.Open,
    /// UpdateNotificationChecker.InstalledVersion and the shared log capture.
    /// </summary>
    [Collection("DataStore")]
    public sealed class AgentsTests : IDisposable
    {
        /// <summary>
        /// The .invalid top-level name is reserved and never resolves, so every agent kind pointed
        /// at it fails to connect.
        /// </summary>
        private const string UnreachableHost = "unreachable.invalid";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temp folder; the
        /// "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "agents-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static so that Logger.AddMessenger runs once for the class rather than once per test;
        /// every instance then reads the same capture through log.
        /// </summary>
        private static readonly LogCapture Captured = LogCapture.Register();
        private readonly LogCapture log = Captured;

        /// <summary>
        /// Redirects agent installs and working files into this test's temp folder before any
        /// runner starts, then empties the shared capture so messages from an earlier test cannot
        /// satisfy or break this test's log assertions.
        /// </summary>
        public AgentsTests()
        {
            Directory.CreateDirectory(this.dir);
            LocalMachine.AgentsRoot = Path.Combine(this.dir, "agents");
            BuildMasterAgent.DefaultBaseWorkingDirectory = Path.Combine(this.dir, "work");
            this.log.Clear();
        }

        /// <summary>
        /// Only IOException is ignored, for example a file still held open, so cleanup problems of
        /// that kind leave the folder behind instead of failing a test that already passed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Directory.Delete(this.dir, true);
            }
            catch (IOException)
            {
            }
        }

        #region Server Checker (job 11)

        /// <summary>
        /// One server uses the in-process local agent and one a TCP agent on localhost, so both
        /// agent paths of the checker are scanned in a single pass.
        /// </summary>
        [Fact]
        public async Task ServerCheckerScansServersAndWritesTheirStatus()
        {
            this.Seed(new JObject
            {
                ["Servers"] = new JArray(Server(1, "here", new LocalAgent()), Server(2, "loopback", new TcpAgent { HostName = "localhost", InstanceId = "i1" }))
            });

            // No arguments are passed, so this is a plain on-demand pass over every seeded server.
            await RunAsync(new ServerCheckerRunner());

            var servers = Rows("Servers");
            // Both rows were seeded as Unknown by Server, so Ready on each shows that the pass
            // rewrote every status.
            Assert.All(servers, s => Assert.Equal(ServerStatus.Ready, (string)s["ServerStatus_Code"]));
            // The loopback TCP agent had no agent installed: it was installed and now reports the pushed version.
            Assert.Equal(typeof(MetaAgentClient).Assembly.GetName().Version.ToString(), (string)servers.Single(s => (int)s["Server_Id"] == 2)["Agent_Version"]);
            // Guards against a pass that sets Ready but still logs an error along the way.
            Assert.DoesNotContain(this.log.Messages, m => m.Level == MessageLevel.Error);
        }

        /// <summary>
        /// Each case seeds one agent kind aimed at the unresolvable host and expects its own error
        /// prefix; only the start of the message is compared because the rest varies.
        /// </summary>
        [Theory]
        [InlineData("tcp", "Error scanning Privobex agent remote: Could not connect")]
        [InlineData("ssh", "Error scanning SSH agent remote: Could not connect")]
        [InlineData("powershell", "Error scanning PowerShell agent remote: Could not connect")]
        public async Task ServerCheckerMarksAnUnreachableServerAsError(string kind, string expectedError)
        {
            // The discard arm covers "powershell", the only other value the inline data supplies.
            BuildMasterAgent agent = kind switch
            {
                "tcp" => new TcpAgent { HostName = UnreachableHost },
                "ssh" => new SshAgent { HostName = UnreachableHost },
                _ => new PowerShellAgent { HostName = UnreachableHost }
            };
            this.Seed(new JObject { ["Servers"] = new JArray(Server(1, "remote", agent)) });

            await RunAsync(new ServerCheckerRunner());

            Assert.Equal(ServerStatus.Error, (string)Rows("Servers").Single()["ServerStatus_Code"]);
            Assert.Contains(this.log.Messages, m => m.Level == MessageLevel.Error && m.Message.StartsWith(expectedError));
        }

        /// <summary>
        /// Builds one Servers row: the agent is stored as persisted-object XML in
        /// Agent_Configuration, both indicators are "Y", and the status starts as Unknown so that
        /// any later value must come from the runner.
        /// </summary>
        private static JObject Server(int id, string name, BuildMasterAgent agent) => new JObject
        {
            ["Server_Id"] = id,
            ["Server_Name"] = name,
            ["ServerType_Code"] = ServerTypeCodes.Server,
            ["Agent_Configuration"] = agent.SerializeToPersistedObjectXml(),
            ["Active_Indicator"] = "Y",
            ["LogServerErrors_Indicator"] = "Y",
            ["ServerStatus_Code"] = ServerStatus.Unknown
        };

        #endregion

        #region Repository Monitor (job 19)

        /// <summary>
        /// Checks the first build trigger, its recorded branch state and variables, then that later
        /// passes trigger only for branches whose head moved or that are new.
        /// </summary>
        [Fact]
        public async Task RepositoryMonitorCreatesBuildTriggersForChangedBranches()
        {
            var repo = this.CreateGitRepository();
            // The schedule is the one the timed-pass theory shows never comes due, so any
            // execution here comes from the explicit monitor argument.
            this.Seed(MonitorTables(repo, "0 0 0 1 1 ? 2099", active: true));

            // Argument 1 runs monitor 1 on demand; the theory below passes null for the timed pass
            // and gets no execution with this same schedule.
            await RunAsync(new RepositoryMonitorRunner(), 1);

            var execution = Rows("Executions").Single();
            Assert.Equal(ExecutionMode.BuildTrigger, (string)execution["ExecutionMode_Code"]);
            Assert.Equal(1, (int)execution["RepositoryMonitor_Id"]);
            var head = Git(repo, "rev-parse main").Trim();
            // The stored state for main must contain the current commit hash, which is what lets
            // the next pass treat main as unchanged.
            Assert.Contains(head, (string)Rows("RepositoryMonitorStates").Single(s => (string)s["Branch_Name"] == "main")["RepositoryState_Configuration"]);
            // Variable values are stored as base 64 of UTF-8 text, so they are decoded into a
            // name-to-text map before checking CommitHash and Branch.
            var variables = Rows("VariableValues").ToDictionary(v => (string)v["Variable_Name"], v => Encoding.UTF8.GetString(Convert.FromBase64String((string)v["Variable_Value"])));
            Assert.Contains(head, variables["CommitHash"]);
            Assert.Contains("main", variables["Branch"]);

            // Unchanged branches trigger nothing; a new commit and a new branch each trigger one build.
            await RunAsync(new RepositoryMonitorRunner(), 1);
            // Nothing changed since the first pass, so the count stays at one.
            Assert.Single(Rows("Executions"));

            // feature branches from main's head and gets commit "second"; main then gets "third",
            // so both branches differ from the stored state: two new executions make 3, and states
            // exist for main and feature.
            Git(repo, "checkout -q -b feature");
            Git(repo, "commit -q --allow-empty -m second");
            Git(repo, "checkout -q main");
            Git(repo, "commit -q --allow-empty -m third");
            await RunAsync(new RepositoryMonitorRunner(), 1);
            Assert.Equal(3, Rows("Executions").Count);
            Assert.Equal(2, Rows("RepositoryMonitorStates").Count);
        }

        /// <summary>
        /// Null arguments make a timed pass: an every-second schedule that is active gives 1
        /// execution, the schedule that never comes due gives 0, and an inactive monitor gives 0
        /// even when due.
        /// </summary>
        [Theory]
        [InlineData("* * * * * ?", true, 1)]
        [InlineData("0 0 0 1 1 ? 2099", true, 0)]
        [InlineData("* * * * * ?", false, 0)]
        public async Task RepositoryMonitorTimedPassRunsOnlyActiveMonitorsDueWithinTheInterval(string cron, bool active, int expectedExecutions)
        {
            this.Seed(MonitorTables(this.CreateGitRepository(), cron, active));

            await RunAsync(new RepositoryMonitorRunner(), null);

            Assert.Equal(expectedExecutions, Rows("Executions").Count);
        }

        [Fact]
        public async Task RepositoryMonitorLogsTheErrorOfAMissingRepository()
        {
            // The path is inside the temp folder but never created.
            this.Seed(MonitorTables(Path.Combine(this.dir, "missing"), "* * * * * ?", active: true));

            await RunAsync(new RepositoryMonitorRunner(), 1);

            Assert.Empty(Rows("Executions"));
            // The exact text names the monitor "repo" and its application "App" as seeded by
            // MonitorTables.
            Assert.Contains(this.log.Messages, m => m.Level == MessageLevel.Error && m.Message == "Unhandled exception checking repository monitor repo for App.");
        }

        /// <summary>
        /// Seeds the throttle setting, one active application with id 1 and one monitor on it whose
        /// Git configuration is stored as persisted-object XML; CreateVariables is "Y" so the
        /// CommitHash and Branch variables are written.
        /// </summary>
        private static JObject MonitorTables(string repositoryPath, string cron, bool active) => new JObject
        {
            ["Configuration"] = new JArray(Setting("Service.RepositoryMonitorThrottle", "60")),
            ["Applications"] = new JArray(new JObject { ["Application_Id"] = 1, ["Application_Name"] = "App", ["Active_Indicator"] = "Y" }),
            ["RepositoryMonitors"] = new JArray(new JObject
            {
                ["RepositoryMonitor_Id"] = 1,
                ["RepositoryMonitor_Name"] = "repo",
                ["Application_Id"] = 1,
                ["Active_Indicator"] = active ? "Y" : "N",
                ["CronExpression_Text"] = cron,
                ["Plan_Name"] = "Build",
                ["CreateVariables_Indicator"] = "Y",
                ["RepositoryMonitor_Configuration"] = new GitRepositoryMonitor { RepositoryPath = repositoryPath }.SerializeToPersistedObjectXml()
            })
        };

        /// <summary>
        /// Creating main explicitly fixes the branch name whatever git's default branch is, and the
        /// empty commit gives main a head without adding files.
        /// </summary>
        private string CreateGitRepository()
        {
            var repo = Path.Combine(this.dir, "repo");
            Directory.CreateDirectory(repo);
            Git(repo, "init -q");
            Git(repo, "checkout -q -b main");
            Git(repo, "commit -q --allow-empty -m first");
            return repo;
        }

        /// <summary>
        /// Passing user.name and user.email on the command line lets commits succeed on a machine
        /// with no git identity configured.
        /// </summary>
        private static string Git(string repo, string arguments)
        {
            var psi = new ProcessStartInfo("git", "-c user.name=test -c user.email=test@localhost " + arguments) { WorkingDirectory = repo, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(psi))
            {
                // Standard output is drained before WaitForExit so a child writing a lot cannot
                // stall on a full pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit fails the test with the command and git's error output in the
                // message.
                Assert.True(process.ExitCode == 0, "git " + arguments + ": " + process.StandardError.ReadToEnd());
                return output;
            }
        }

        #endregion

        #region Update Checker (job 13)

        /// <summary>
        /// Installed 5.0 against a gallery version of 999.0.0 must flag a product update, and the
        /// local Sample-1.0.0 package against the feed's Sample 1.2.0 must produce an extension
        /// reminder and its log line.
        /// </summary>
        [Fact]
        public async Task UpdateCheckerSetsRemindersFromTheGalleryAndFeed()
        {
            UpdateNotificationChecker.InstalledVersion = new Version(5, 0);
            var extensions = Path.Combine(this.dir, "extensions");
            Directory.CreateDirectory(extensions);
            // An empty file is enough, as the expected message takes the name and version 1.0.0
            // from this file name.
            File.WriteAllText(Path.Combine(extensions, "Sample-1.0.0.upack"), string.Empty);
            ExtensionsManager.SetEnvironmentConfiguration(extensions, null, null, false);
            using (var server = new JsonServer(("/gallery", "{\"BuildMasterVersion\": \"999.0.0\"}"), ("/feed", "[{\"Name\": \"Sample\", \"Version\": \"1.2.0\"}, {\"Name\": \"Other\", \"Version\": \"9.0\"}]")))
            {
                // Seeded inside the using block because the URLs depend on the port the server
                // picked.
                this.Seed(new JObject { ["Configuration"] = new JArray(Setting("Extensions.GalleryUrl", server.Url + "gallery"), Setting("Extensions.UpdateFeedUrl", server.Url + "feed")) });

                await RunAsync(new UpdateCheckerRunner());
            }

            Assert.True(BuildMasterConfig.System.SoftwareUpdateAvailable);
            Assert.True(BuildMasterConfig.Extensions.ShowReminder);
            Assert.Contains(this.log.Messages, m => m.Message == "Installed extension 'Sample' (v1.0.0) has an update available (v1.2.0)");
        }

        /// <summary>
        /// A gallery version of 0.1 is below the installed 5.0, so no product update is flagged,
        /// while an unparsable feed URL must give a warning mentioning URI and leave the seeded
        /// reminder set.
        /// </summary>
        [Fact]
        public async Task UpdateCheckerWarnsOfABadFeedUrl()
        {
            UpdateNotificationChecker.InstalledVersion = new Version(5, 0);
            // No extensions folder is given, so no local extension is checked against the feed.
            ExtensionsManager.SetEnvironmentConfiguration(null, null, null, false);
            using (var server = new JsonServer(("/gallery", "{\"BuildMasterVersion\": \"0.1\"}")))
            {
                this.Seed(new JObject { ["Configuration"] = new JArray(Setting("Extensions.GalleryUrl", server.Url + "gallery"), Setting("Extensions.UpdateFeedUrl", "not a url"), Setting("Extensions.ShowReminder", "true")) });

                await RunAsync(new UpdateCheckerRunner());
            }

            Assert.False(BuildMasterConfig.System.SoftwareUpdateAvailable);
            Assert.True(BuildMasterConfig.Extensions.ShowReminder);
            Assert.Contains(this.log.Messages, m => m.Level == MessageLevel.Warning && m.Message.Contains("URI"));
        }

        #endregion

        #region Infrastructure Sync (job 18)

        /// <summary>
        /// Upstream lists environment Test and server web01 while the freshly seeded store lists
        /// none, so the pass must queue a mirroring import carrying the upstream JSON.
        /// </summary>
        [Fact]
        public async Task InfrastructureSyncQueuesAnImportWhenUpstreamDiffers()
        {
            const string upstream = "{\"Environments\":[{\"Name\":\"Test\"}],\"ServerRoles\":[],\"Servers\":[{\"Name\":\"web01\",\"Active\":true,\"Roles\":[],\"Environments\":[\"Test\"]}]}";
            using (var server = new JsonServer(("/api/infrastructure/all/list", upstream)))
            {
                this.Seed(SyncTables(new BuildMasterSecureResource { ServerUrl = server.Url, CredentialName = "key" }));

                await RunAsync(new InfrastructureSyncRunner());

                // Exactly one request reached the server, and its X-ApiKey header carried the
                // token of the credential named "key".
                Assert.Equal("secret", server.ApiKeys.Single());
            }

            var execution = Rows("Executions").Single();
            Assert.Equal("Import Infrastructure", (string)execution["ExecutionType_Name"]);
            // The queued execution's configuration is read back as persisted-object XML to check
            // its Mirror flag and payload.
            var import = (Extensibility.ManualExecutions.ImportInfrastructureExecution)((string)execution["Execution_Configuration"]).DeserializeFromPersistedObjectXml();
            Assert.True(import.Mirror);
            Assert.Contains("web01", Encoding.UTF8.GetString(import.InfrastructureJson));

            // The same infrastructure upstream as here queues nothing.
            using (var server = new JsonServer(("/api/infrastructure/all/list", "{\"Environments\":[],\"ServerRoles\":[],\"Servers\":[]}")))
            {
                // Seed opens a new store file, so the execution queued above is gone and an empty
                // upstream matches the empty local infrastructure.
                this.Seed(SyncTables(new BuildMasterSecureResource { ServerUrl = server.Url, CredentialName = "key" }));
                await RunAsync(new InfrastructureSyncRunner());
            }

            Assert.Empty(Rows("Executions"));
        }

        /// <summary>
        /// A generic resource is the wrong type, an Otter resource with a blank URL fails
        /// validation, and a BuildMaster resource on a port with no listener fails at connection,
        /// which surfaces as the unhandled-exception message.
        /// </summary>
        [Theory]
        [InlineData("generic", "Invalid resource type specified for infrastructure sync.")]
        [InlineData("blank", "Invalid ServerUrl specified.")]
        [InlineData("bad", "Unhandled exception synchronizing infrastructure: ")]
        public async Task InfrastructureSyncLogsBadInput(string input, string expectedError)
        {
            Privobex.Extensibility.SecureResources.SecureResource resource = input switch
            {
                "generic" => new GenericSecureResource { Url = "http://localhost/", CredentialName = "key" },
                "blank" => new OtterSecureResource { ServerUrl = "", CredentialName = "key" },
                _ => new BuildMasterSecureResource { ServerUrl = "http://localhost:" + FreePort() + "/", CredentialName = "key" }
            };
            this.Seed(SyncTables(resource));

            await RunAsync(new InfrastructureSyncRunner());

            Assert.Empty(Rows("Executions"));
            Assert.Contains(this.log.Messages, m => m.Level == MessageLevel.Error && m.Message.StartsWith(expectedError));
        }

        /// <summary>
        /// Seeds sync as enabled and pointed at the resource named "upstream", whose credential
        /// "key" holds the token "secret"; with no encryption key set the token is written into the
        /// XML as plain text.
        /// </summary>
        private static JObject SyncTables(Privobex.Extensibility.SecureResources.SecureResource resource)
        {
            var token = new System.Security.SecureString();
            foreach (var c in "secret")
                token.AppendChar(c);

            return new JObject
            {
                ["Configuration"] = new JArray(Setting("InfrastructureSync.Enabled", "true"), Setting("InfrastructureSync.SecureResourceName", "upstream")),
                ["SecureResources"] = new JArray(new JObject { ["SecureResource_Name"] = "upstream", ["SecureResource_Configuration"] = resource.SerializeToPersistedObjectXml() }),
                ["SecureCredentials"] = new JArray(new JObject { ["Credential_Name"] = "key", ["Credential_Configuration"] = new TokenCredentials { Token = token }.SerializeToPersistedObjectXml() })
            };
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Each call writes a uniquely named file and reopens the store on it, so a test can reseed
        /// with fresh tables without touching an earlier file.
        /// </summary>
        private void Seed(JObject tables)
        {
            var path = Path.Combine(this.dir, "db" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, tables.ToString());
            DataStore.Open(path);
        }

        private static JObject Setting(string key, string value) => new JObject { ["Key_Name"] = key, ["Value_Text"] = value };

        /// <summary>
        /// Rows are deep-cloned inside DB.Read, so the returned objects do not change if the runner
        /// or a later seed alters the store.
        /// </summary>
        private static List<JObject> Rows(string table) => DB.Read(() => DB.Rows(table).Select(r => (JObject)r.DeepClone()).ToList());

        /// <summary>Runs one pass of the runner as an on-demand run does, then waits for the subtasks it started.</summary>
        private static async Task RunAsync(TaskRunnerWithLoupe runner, object arguments = null)
        {
            // Awaits one pass, then polls every 50 ms while any task still reports subtasks; after
            // 1200 polls, about 60 seconds, it returns without failing and the assertions decide.
            var manager = new TaskRunnerManager(runner);
            await manager.RunOnceAsync(runner.DisplayName, arguments);
            for (int i = 0; i < 1200 && manager.GetStatus().Any(s => s.Subtasks.Count > 0); i++)
                await Task.Delay(50);
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port; the listener is stopped at once so
            // the port is free for a server to bind or, in the "bad" case, for a connection to be
            // refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Collects every logged message; each access takes the list's lock because runners may log
        /// from other threads, and Messages hands back a snapshot copy.
        /// </summary>
        private sealed class LogCapture : IMessenger
        {
            private readonly List<IMessage> messages = new List<IMessage>();

            public static LogCapture Register()
            {
                var capture = new LogCapture();
                Logger.AddMessenger(capture);
                return capture;
            }

            public void Clear()
            {
                lock (this.messages)
                    this.messages.Clear();
            }

            public IReadOnlyList<IMessage> Messages
            {
                get
                {
                    lock (this.messages)
                        return this.messages.ToList();
                }
            }

            public void Initialize()
            {
            }

            public void Message(IMessage message)
            {
                lock (this.messages)
                    this.messages.Add(message);
            }

            public void Terminate()
            {
            }
        }

        /// <summary>An HTTP server on a loopback port answering each path with its JSON document and recording X-ApiKey headers.</summary>
        private sealed class JsonServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly Dictionary<string, string> documents;

            public JsonServer(params (string path, string json)[] documents)
            {
                // A repeated path throws here, since ToDictionary rejects duplicate keys.
                this.documents = documents.ToDictionary(d => d.path, d => d.json);
                // HttpListener prefixes must end with '/', which the URL already has, so tests
                // append paths without a leading slash.
                this.Url = "http://localhost:" + FreePort() + "/";
                this.listener.Prefixes.Add(this.Url);
                this.listener.Start();
                // The serve loop runs on the thread pool and is not awaited, so the constructor
                // returns once the listener is accepting.
                Task.Run(this.ServeAsync);
            }

            public string Url { get; }
            public List<string> ApiKeys { get; } = new List<string>();

            private async Task ServeAsync()
            {
                while (this.listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // Closing the listener in Dispose makes this wait throw, and returning
                        // here is how the loop ends.
                        context = await this.listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    // Locked because this loop runs on another thread from the test; a request
                    // without the header records null.
                    lock (this.ApiKeys)
                        this.ApiKeys.Add(context.Request.Headers["X-ApiKey"]);
                    // Only the absolute path is matched, so a query string does not change which
                    // document is served.
                    var found = this.documents.TryGetValue(context.Request.Url.AbsolutePath, out var json);
                    context.Response.StatusCode = found ? 200 : 404;
                    // An unknown path gets 404 with a "not found" body, still labelled
                    // application/json.
                    var body = Encoding.UTF8.GetBytes(json ?? "not found");
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    context.Response.Close();
                }
            }

            /// <summary>
            /// Closing stops the listener and ends the serve loop through the exception caught
            /// above.
            /// </summary>
            public void Dispose() => this.listener.Close();
        }

        #endregion
    }
}
