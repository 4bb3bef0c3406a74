/*
 * Tests the service application's hosting: console actions run through Program.Main, the service
 * singleton starting with and without a database, its control channel, and the built-in web
 * server. Each test instance writes a JSON database into a fresh temp folder and opens it through
 * DataStore.Open; some tests reopen it with other content. Run swaps the console writers under a
 * static lock, so the exit code and everything printed can be checked. ControlClient talks to the
 * running service over loopback TCP, sending one JSON line per request. It reads lines until a
 * reply arrives and keeps any lines the service pushed on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.Security.UserDirectories;
using Privobex.BuildMaster.Messaging;
using Privobex.Messaging;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Tests
{
    /// <summary>
    /// The console actions through Program.Main, the service start paths and the control channel, each over a
    /// database file of its own. The tests share the process-wide store and console, so they run one at a time.
    /// </summary>
    [Collection("Hosting")]
    public sealed class HostingTests : IDisposable
    {
        /// <summary>
        /// Static so that Run calls from every test instance share one lock; console redirection is
        /// process-wide.
        /// </summary>
        private static readonly object ConsoleLock = new object();
        /// <summary>
        /// A random suffix gives each instance its own database folder, so no test sees another's
        /// db.json or artifacts.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "hosting-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The random part keeps this name unique per test. The name feeds URL reservations,
        /// services.json entries and the control endpoint, so it must not collide with entries left
        /// by other runs.
        /// </summary>
        private readonly string serviceName = "TESTSVC" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public HostingTests()
        {
            // The folder must exist before OpenDatabase writes db.json into it.
            Directory.CreateDirectory(this.folder);
            // Throttles and sync frequency are set to 3600, and database failure is set not to
            // crash the service. Tasks 1 to 3 are the ids the reset-password test expects in the
            // Administer role as "1,2,3".
            this.OpenDatabase(new JObject
            {
                ["Configuration"] = new JArray(
                    Config("Service.Name", this.serviceName),
                    Config("Service.CrashOnDbFailure", "False"),
                    Config("Service.PlanExecuterThrottle", "3600"),
                    Config("Service.AgentUpdaterThrottle", "3600"),
                    Config("Service.EventListenerThrottle", "3600"),
                    Config("Service.PromotionRequirementVerifierThrottle", "3600"),
                    Config("Service.RepositoryMonitorThrottle", "3600"),
                    Config("InfrastructureSync.Frequency", "3600"),
                    Config("Web.UserDirectoryId", "1")),
                ["Tasks"] = new JArray(Task(1, "Admin_ConfigureBuildMaster"), Task(2, "Builds_View"), Task(3, "Builds_Create"))
            });
        }

        public void Dispose()
        {
            // DirectoryNotFoundException derives from IOException, so the folder deletion in the
            // unreachable-database test does not fail disposal.
            try
            {
                Directory.Delete(this.folder, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public void NoOrUnknownActionPrintsUsageListingTheActions()
        {
            // Both no arguments and an unrecognised action must print the same usage text with a
            // non-zero exit code.
            foreach (var args in new[] { new string[0], new[] { "NoSuchAction" } })
            {
                var (code, output) = Run(args);
                Assert.NotEqual(0, code);
                // Each action is expected indented by two spaces and followed by a space, matching
                // the usage layout.
                foreach (var action in new[] { "Install", "InstallWeb", "Uninstall", "UninstallWeb", "Run", "ListReservations", "ReserveUrls", "DeleteReservations", "AllowServiceControl", "CreateLegacyArtifactLinks", "ResetAdminPassword" })
                    Assert.Contains("  " + action + " ", output);
                Assert.Contains("--Urls=value", output);
            }
        }

        /// <summary>
        /// Per these cases, ReserveUrls without --Urls returns 1. Blank URL lists and an unknown
        /// user for AllowServiceControl return -1. An unknown user when reserving, or deleting a
        /// URL never reserved, returns -2.
        /// </summary>
        [Theory]
        [InlineData(-1, "ReserveUrls", "--Urls=  ")]
        [InlineData(-2, "ReserveUrls", "--Urls=http://+:8701/", "--User=no-such-user-here")]
        [InlineData(-1, "DeleteReservations", "--Urls=")]
        [InlineData(-2, "DeleteReservations", "--Urls=http://+:8799/")]
        [InlineData(1, "ReserveUrls")]
        [InlineData(-1, "AllowServiceControl", "--User=no-such-user-here")]
        public void ConsoleActionErrorsGiveTheirExitCodes(int expected, params string[] args)
        {
            Assert.Equal(expected, Run(args).Code);
        }

        [Fact]
        public void ReservedUrlsAreListedThenDeleted()
        {
            // Two URLs joined by ';'; the service name in each path keeps the reservations unique
            // to this test.
            var urls = "http://+:8702/" + this.serviceName + "/;http://localhost:8703/" + this.serviceName + "/";
            // The trailing ';' leaves an empty last entry, which must not make the action fail.
            Assert.Equal(0, Run("ReserveUrls", "--Urls=" + urls + ";").Code);
            // Reserving an already reserved URL again, even for another user, fails with -2.
            Assert.Equal(-2, Run("ReserveUrls", "--Urls=" + urls.Split(';')[0], "--User=root").Code);

            var listed = Run("ListReservations").Output;
            // A URL reserved without --User is listed with NT AUTHORITY\NETWORK SERVICE in
            // parentheses after it.
            Assert.Contains("http://+:8702/" + this.serviceName + "/ (NT AUTHORITY\\NETWORK SERVICE)", listed);
            Assert.Contains("http://localhost:8703/" + this.serviceName + "/", listed);

            Assert.Equal(0, Run("DeleteReservations", "--Urls=" + urls).Code);
            // Deleting both URLs must remove every listing line that mentions this service name.
            Assert.DoesNotContain(this.serviceName, Run("ListReservations").Output);
        }

        [Fact]
        public void InstallAndUninstallBehaveAsOnAServiceManager()
        {
            // Install records the service in services.json under CoreConfig.BaseWorkingDirectory
            // rather than in a real service manager.
            var (code, output) = Run("Install", "--User=svcuser");
            Assert.Equal(0, code);
            Assert.Contains("Service installed.", output);
            var record = File.ReadAllText(Path.Combine(CoreConfig.BaseWorkingDirectory, "services.json"));
            Assert.Contains(this.serviceName, record);
            // Replace undoes JSON quote escaping, so the check finds the command line ending in /s
            // followed by a quote.
            Assert.Contains("/s\"", record.Replace("\\\"", "\""));

            (code, output) = Run("Install");
            // A second Install of the same name fails with -1 and prints the reason.
            Assert.Equal(-1, code);
            Assert.Contains("Unable to install service:", output);

            (code, output) = Run("Uninstall");
            Assert.Equal(0, code);
            Assert.DoesNotContain("Unable to remove service", output);
            Assert.DoesNotContain(this.serviceName, File.ReadAllText(Path.Combine(CoreConfig.BaseWorkingDirectory, "services.json")));

            (code, output) = Run("Uninstall");
            // Uninstalling a missing service still exits 0 but prints the failure.
            Assert.Equal(0, code);
            Assert.Contains("Unable to remove service:", output);
        }

        [Fact]
        public void ResetAdminPasswordTwiceLeavesOneAdminAndTheRoleWithEveryTask()
        {
            // A stored directory of the right type keeps its settings; one of another type is replaced.
            DB.UserDirectories_CreateOrUpdateDirectory("Corporate", new LdapDirectory().SerializeToPersistedObjectXml(), 2);
            // Directory id 3 is stored as a built-in directory, not an LDAP one.
            DB.UserDirectories_CreateOrUpdateDirectory("Old", new BuiltInDirectory().SerializeToPersistedObjectXml(), 3);

            Assert.Equal(0, Run("ResetAdminPassword").Code);
            // Running twice checks that a repeat does not duplicate the Admin user, the role or
            // the directories.
            Assert.Equal(0, Run("ResetAdminPassword").Code);

            var admin = Assert.Single(DB.Users_GetUser("Admin").Users);
            // The admin's stored password hash is expected to be 20 bytes long.
            Assert.Equal(20, admin.Password_Bytes.Length);
            var role = Assert.Single(DB.Security_GetRoles(null).Roles, r => r.Role_Name == "Administer");
            Assert.Equal("1,2,3", role.Task_Ids_Csv);
            // Raw UserDirectories rows are read inside DB.Read and ordered by id, so the names
            // come out in id order.
            var directories = DB.Read(() => DB.Rows("UserDirectories").OrderBy(r => (int)r["UserDirectory_Id"]).Select(r => (string)r["UserDirectory_Name"]).ToList());
            Assert.Equal(new[] { "Built-In", "Corporate", "Active Directory (Multi-Domain)", "Active Directory (New)" }, directories);
        }

        [Fact]
        public void LegacyArtifactLinksPointAtTheStoredFiles()
        {
            var basePath = Path.Combine(this.folder, "artifacts");
            Directory.CreateDirectory(Path.Combine(basePath, "A1"));
            File.WriteAllText(Path.Combine(basePath, "A1", "setup.zip"), "zip");
            // Reopening replaces the constructor's database with one holding an application 7,
            // release 1.0 and build 3. The build has one artifact whose file exists and one whose
            // file does not.
            this.OpenDatabase(new JObject
            {
                ["Configuration"] = new JArray(Config("Artifacts.BasePath", basePath)),
                ["Releases"] = new JArray(new JObject { ["Release_Id"] = 1, ["Application_Id"] = 7, ["Release_Number"] = "1.0" }),
                ["Builds"] = new JArray(new JObject { ["Build_Id"] = 1, ["Release_Id"] = 1, ["Build_Number"] = "3" }),
                ["Artifacts"] = new JArray(
                    new JObject { ["Artifact_Id"] = 1, ["Build_Id"] = 1, ["Artifact_Name"] = "Setup", ["Artifact_Path"] = "A1/setup.zip" },
                    new JObject { ["Artifact_Id"] = 2, ["Build_Id"] = 1, ["Artifact_Name"] = "Gone", ["Artifact_Path"] = "A1/gone.zip" })
            });

            Assert.Equal(0, Run("CreateLegacyArtifactLinks").Code);
            // A second run must also succeed when the link already exists.
            Assert.Equal(0, Run("CreateLegacyArtifactLinks").Code);

            // Links go under basePath/Application_Id/Release_Number/Build_Number/0, here
            // 7/1.0/3/0.
            var links = Path.Combine(basePath, "7", "1.0", "3", "0");
            // Only the artifact with a stored file gets a link, named by Artifact_Name plus the
            // file's extension: "Setup" + ".zip".
            Assert.Equal(new[] { "Setup.zip" }, Directory.GetFileSystemEntries(links).Select(Path.GetFileName));
            Assert.Equal("zip", File.ReadAllText(Path.Combine(links, "Setup.zip")));

            this.OpenDatabase(new JObject { ["Configuration"] = new JArray(Config("Artifacts.BasePath", "")) });
            // With an empty Artifacts.BasePath the action exits with -1.
            Assert.Equal(-1, Run("CreateLegacyArtifactLinks").Code);
        }

        [Fact]
        public void ServiceStartWithTheDatabaseUnreachableStartsNoRunner()
        {
            // The database goes away after the name is read (and kept), so the control channel's port is this test's own.
            Assert.Equal(this.serviceName, BuildMasterService.GetServiceName());
            // Removes db.json along with the folder, leaving the service without a reachable
            // database.
            Directory.Delete(this.folder, true);
            // Instance is a shared singleton; Stop in the finally block keeps it from running into
            // the next test.
            var service = BuildMasterService.Instance;
            service.Start();
            try
            {
                Assert.False(service.Task.IsFaulted);
                // The TCP port is derived from this endpoint string, so the unique service name
                // gives a port of its own.
                using (var client = new ControlClient("pipe://" + this.serviceName + "-ctrl"))
                {
                    var status = (JArray)client.Request(new GetExecuterStatusMessage());
                    // All 10 runners are reported, and none has started without a database.
                    Assert.Equal(10, status.Count);
                    Assert.All(status, s => Assert.False((bool)s["Started"]));
                    client.Request(new RecheckDatabaseConnectionMessage());
                    // While the database is unreachable, a recheck pushes no message. Compare the
                    // DatabaseOkMessage pushed in the on-demand runner test.
                    Assert.Empty(client.Received);
                }
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void RunnerRunsOnDemandByNameThroughTheControlChannel()
        {
            var service = BuildMasterService.Instance;
            service.Start();
            try
            {
                Assert.False(service.Task.IsFaulted);
                using (var client = new ControlClient("pipe://" + this.serviceName + "-ctrl"))
                {
                    // LastStarted is null until the runner has run once.
                    Assert.Null(LastStarted(client, "System Execution Cleanup"));
                    client.Request(new RunExecuterMessage { Name = "System Execution Cleanup" });
                    // The runner starts asynchronously, so its status is polled every 100 ms for
                    // up to 20 seconds.
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    while (LastStarted(client, "System Execution Cleanup") == null && DateTime.UtcNow < deadline)
                        Thread.Sleep(100);
                    Assert.NotNull(LastStarted(client, "System Execution Cleanup"));

                    client.Request(new RecheckDatabaseConnectionMessage());
                    // With the database reachable, the recheck pushes exactly one message, of type
                    // DatabaseOkMessage.
                    Assert.Equal("DatabaseOkMessage", (string)Assert.Single(client.Received)["Type"]);
                }
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void WebServerServesTheWebApplicationFolderOnTheConfiguredPrefix()
        {
            // The prefix comes from the test project's App.config (Shared.WebServerUrls); the folder is the web/
            // folder copied beside the output folder.
            var prefix = IntegratedWebServerConfig.Prefixes.Single();
            var server = BuildMasterWebServer.Instance;
            server.Start();
            try
            {
                Assert.False(server.Task.IsFaulted, server.Task.Exception?.ToString());
                using (var http = new HttpClient())
                {
                    // The wildcard hosts "*" and "+" in the prefix are not addresses HttpClient
                    // can connect to, so they are replaced with localhost.
                    var page = http.GetAsync(prefix.Replace("*", "localhost").Replace("+", "localhost")).Result;
                    Assert.True(page.IsSuccessStatusCode);
                    Assert.Contains("<html", page.Content.ReadAsStringAsync().Result);
                    // Web.config in the web folder must not be served; the server answers 404.
                    Assert.Equal(404, (int)http.GetAsync(prefix.Replace("*", "localhost").Replace("+", "localhost") + "Web.config").Result.StatusCode);
                }
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// Single throws if the runner name is missing or appears twice; null means the runner has
        /// never started.
        /// </summary>
        private static DateTime? LastStarted(ControlClient client, string runner)
        {
            var status = (JArray)client.Request(new GetExecuterStatusMessage());
            return status.Single(s => (string)s["Name"] == runner)["LastStarted"].ToObject<DateTime?>();
        }

        /// <summary>A client of the control channel: one JSON line a request; lines with a Type are messages the service pushed.</summary>
        private sealed class ControlClient : IDisposable
        {
            /// <summary>
            /// IPv4 only, matching the IPAddress.Loopback connect below.
            /// </summary>
            private readonly TcpClient tcp = new TcpClient(AddressFamily.InterNetwork);
            private readonly StreamReader reader;
            private readonly StreamWriter writer;

            public ControlClient(string endpoint)
            {
                // The port comes from the same ServiceMessenger.GetPort mapping the service uses
                // for the endpoint.
                this.tcp.Connect(IPAddress.Loopback, ServiceMessenger.GetPort(endpoint));
                this.reader = new StreamReader(this.tcp.GetStream());
                // AutoFlush sends each request at once, and NewLine "\n" keeps the line ending the
                // same on every platform.
                this.writer = new StreamWriter(this.tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
            }

            public List<JObject> Received { get; } = new List<JObject>();

            public JToken Request(ServiceMessageBase message)
            {
                // The envelope names the message class in Type and carries its serialized fields
                // in Body, written as one unindented line because the channel is line-delimited.
                this.writer.WriteLine(new JObject { ["Type"] = message.GetType().Name, ["Body"] = JObject.FromObject(message) }.ToString(Formatting.None));
                while (true)
                {
                    var line = JObject.Parse(this.reader.ReadLine());
                    // Replies have no Type; lines with one are pushed messages, which are kept and
                    // skipped until the reply arrives.
                    if (line["Type"] == null)
                    {
                        // A reply with Ok false fails the test, using Error as the failure
                        // message.
                        Assert.True((bool)line["Ok"], (string)line["Error"]);
                        return line["Result"];
                    }
                    this.Received.Add(line);
                }
            }

            public void Dispose() => this.tcp.Close();
        }

        private void OpenDatabase(JObject content)
        {
            // The same path is reused, so each call overwrites the previous database file before
            // reopening it.
            var path = Path.Combine(this.folder, "db.json");
            File.WriteAllText(path, content.ToString());
            DataStore.Open(path);
        }

        private static JObject Config(string key, string value) => new JObject { ["Key_Name"] = key, ["Value_Text"] = value };

        private static JObject Task(int id, string name) => new JObject { ["Task_Id"] = id, ["Task_Name"] = name };

        /// <summary>
        /// Returns Program.Main's exit code together with everything it wrote to standard output
        /// and standard error.
        /// </summary>
        private static (int Code, string Output) Run(params string[] args)
        {
            lock (ConsoleLock)
            {
                var writer = new StringWriter();
                var (oldOut, oldError) = (Console.Out, Console.Error);
                Console.SetOut(writer);
                // Both streams go to one writer, so error text shows up in the returned output in
                // the order it was written.
                Console.SetError(writer);
                try
                {
                    return (Program.Main(args), writer.ToString());
                }
                finally
                {
                    // The original writers are restored in finally, even when Main throws.
                    Console.SetOut(oldOut);
                    Console.SetError(oldError);
                }
            }
        }
    }
}
