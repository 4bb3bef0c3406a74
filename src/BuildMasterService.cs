/*
 * Runs the build server's background service and its integrated web server as two hosted services,
 * and relays service log messages over a pipe. On start, the main service sets up logging,
 * extensions, encryption and validators, then probes the database. It opens a control pipe named
 * after the service and hands it the runner manager. If the database answered and the clocks
 * agree, it starts the runners; otherwise it reports the connection error and leaves them stopped.
 * The web server builds its configuration from the listed prefixes and the web application folder
 * found next to the binaries.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using Privobex;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.PlanExecuter;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web.Server;
using Privobex.WindowsServices;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    #region BuildMasterService

    /// <summary>
    /// Main background service, reachable as a process-wide singleton; its stored connection error
    /// decides during OnStart whether the runners are started.
    /// </summary>
    internal sealed class BuildMasterService : PrivobexService
    {
        #region Fields

        /// <summary>
        /// Used only when no hosted instance is set, so the runner manager is built once, on first
        /// access.
        /// </summary>
        private static readonly Lazy<BuildMasterService> lazyInstance = new Lazy<BuildMasterService>(() => new BuildMasterService());

        private readonly TaskRunnerManager timedExecuterManager;
        /// <summary>
        /// Set only when the database probe in OnStart fails and CrashOnDbFailure is off; stays
        /// null while the database is reachable.
        /// </summary>
        private SqlException connectionException;
         /// <summary>
         /// Fallback for GetServiceName when reading the configured name throws a SqlException.
         /// </summary>
         private const string DefaultServiceName = "INEDOBMSVC";

        /// <summary>
        /// The same manager is later handed to the control-pipe messenger and used by OnStart and
        /// OnStop to start and stop the runners.
        /// </summary>
        private BuildMasterService() => this.timedExecuterManager = new TaskRunnerManager(

            new ServerCheckerRunner(),
            new ExecutionDispatcherRunner(),
            new UpdateCheckerRunner(),
            new EventListenerRunner(),
            new PipelineStageValidatorRunner(),
            new ScheduledPromotionRunner(),
            new RetentionPolicyRunner(),
            new InfrastructureSyncRunner(),
            new RepositoryMonitorRunner(),
            new SystemExecutionPurgeRunner()
        );

        #endregion

        #region Properties

        public static BuildMasterService Instance => (BuildMasterService)PrivobexService.HostedInstance ?? lazyInstance.Value;
        public override string Name => GetServiceName();
        public override string FriendlyName => GetFriendlyServiceName();
        public override string Description => GetServiceDescription();
        public override bool UseAppDomainIsolation => true;
        #endregion

        #region Service installation helpers
        /// <summary>
        /// Only a SqlException falls back to the default name; any other exception from reading the
        /// configuration propagates.
        /// </summary>
        public static string GetServiceName()
        {
            try
            {
                return BuildMasterConfig.Service.Name;
            }
            catch (SqlException)
            {
                return DefaultServiceName;
            }
        }
        /// <summary>
        /// Uses the assembly title when the attribute is present, so the friendly name falls back
        /// to the service name.
        /// </summary>
        public static string GetFriendlyServiceName()
        {
            var titleAttribute = AhReflection.GetCustomAttribute<AssemblyTitleAttribute>(typeof(BuildMasterService).Assembly);
            return titleAttribute != null ? titleAttribute.Title : GetServiceName();
        }
        /// <summary>
        /// Falls back along a chain: assembly description, then assembly title, then service name.
        /// </summary>
        public static string GetServiceDescription()
        {
            var descriptionAttribute = AhReflection.GetCustomAttribute<AssemblyDescriptionAttribute>(typeof(BuildMasterService).Assembly);
            return descriptionAttribute != null ? descriptionAttribute.Description : GetFriendlyServiceName();
        }
        #endregion

        #region OnStart/OnStop
        protected override void OnStart()
        {
            // The |= adds TLS 1.2 to whatever protocols are already enabled instead of replacing
            // them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // The setting is compared with the integer 1, so any other value leaves the
            // diagnostics agent off.
            if (BuildMasterConfig.Diagnostics.CeipEnabled == 1)
            {
                Loupe.Enable("BuildMaster", "BuildMaster Service", typeof(BuildMasterService).Assembly.GetName().Version);
            }

            Logger.AddMessenger(new DatabaseErrorMessenger());

            // The second argument picks the cache folder: the configured common cache path under
            // the new loader, otherwise an ExtTemp folder under the base working directory.
            ExtensionsManager.SetEnvironmentConfiguration(
                BuildMasterConfig.Extensions.ExtensionsPath,
                BuildMasterConfig.Extensions.UseNewExtensionLoader ? BuildMasterConfig.Extensions.CommonCachePath : PathEx.Combine(CoreConfig.BaseWorkingDirectory, "ExtTemp"),
                BuildMasterConfig.Extensions.BuiltInExtensionsPath,
                BuildMasterConfig.Extensions.UseNewExtensionLoader
            );

            ConfigureEncryption();

            BuildMasterSdkConfig.Initialize();

            GlobalBuildMasterPlanValidator.Initialize();

            try
            {
                // The value is read only to find out whether the database answers; a SqlException
                // either crashes startup or is kept for the branch below.
                var userDirectoryId = BuildMasterConfig.Web.UserDirectoryId;
            }
            catch (SqlException ex)
            {
                if (BuildMasterConfig.Service.CrashOnDbFailure)
                {
                    throw;
                }

                this.connectionException = ex;
            }

            // Added after the database probe, so log messages from the probe do not go through the
            // pipe messenger.
            Logger.AddMessenger(PipeMessenger.Instance);


            Logger.Debug("Starting the messenger...");
            WebUtil.InitializeAndStartServiceMessenger("pipe://" + this.Name + "-ctrl", this.timedExecuterManager);

            if (this.connectionException == null)
            {
                // Reset only when the database is reachable.
                BuildMasterConfig.Service.RestartRequested = false;

                Logger.Debug("Configuring proxy settings...");
                WebRequest.DefaultWebProxy = BuildMasterConfig.Proxy.CreateFromConfig();

                Logger.Debug("Checking for server and database time difference...");
                // Throws if the clocks differ by more than three minutes, which ends OnStart
                // before StartDispatchers runs.
                VerifyServerDatabaseTimeDifference();

                this.timedExecuterManager.StartDispatchers();
            }
            else
            {
                string message = "Could not connect to the BuildMaster database. BuildMaster will not function property until this is resolved. The specific error message is: " + this.connectionException.Message;
                WebUtil.SendMessage(new DatabaseConnectionErrorMessage(message));
                Logger.Error(message);
            }
        }
        protected override void OnStop()
        {
            // Stops the runners before the log messengers are cleared.
            this.timedExecuterManager.StopDispatchers();
            Logger.ClearMessengers();
            Loupe.Shutdown();
        }
        #endregion

        #region Helpers
        private static void VerifyServerDatabaseTimeDifference()
        {
            // Server time is taken as UTC. Duration() makes the check symmetric: a database clock
            // 4 minutes ahead or 4 minutes behind both exceed the 3-minute limit.
            DateTime dbDateTime = DB.BuildMaster_GetCurrentDateTime().Value;
            DateTime serverDateTime = DateTime.UtcNow;
            if (serverDateTime.Subtract(dbDateTime).Duration() > TimeSpan.FromMinutes(3))
            {
                throw new InvalidOperationException(string.Format(
                    "The current time in the database differs by more than 3 minutes when compared to the BuildMaster server time, which could result in errors when creating and scheduling builds. Please adjust the clocks on each server so their current times are within 3 minutes. The server time was: {0}; the database time was: {1}", serverDateTime, dbDateTime));
            }
        }
        /// <summary>
        /// A key from the app settings is used ahead of the shared configured key. Only a
        /// 32-character key is accepted, read as 16 hex byte pairs.
        /// </summary>
        private static void ConfigureEncryption()
        {
            var key = AH.CoalesceString(ConfigurationManager.AppSettings["Persistence.EncryptionKey"], AH.Unprotect(SharedConfig.EncryptionKey));
            // Any other length, or a blank key, leaves encryption unset and only logs a warning.
            if (!string.IsNullOrWhiteSpace(key) && key.Length == 32)
            {
                try
                {
                    var keyBytes = new byte[16];
                    for (int i = 0; i < keyBytes.Length; i++)
                    {
                        // Each pair of characters becomes one byte, for example pair "1F" at i = 0
                        // becomes 0x1F in keyBytes[0]. A non-hex pair throws a FormatException,
                        // which is caught below.
                        keyBytes[i] = byte.Parse(key.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
                    }
                    Persistence.SetEncryptionMode(PersistenceEncryptionMode.Rijndael, keyBytes);
                }
                catch (Exception ex)
                {
                    // Startup continues without encryption when parsing or setting the key fails.
                    Logger.Warning("Could not set encryption key: " + ex.Message);
                }
            }
            else
            {
                Logger.Warning("No encryption key is configured. Passwords will be stored in plain text.");
            }
        }
        #endregion
    }
    #endregion
    /// <summary>
    /// Second hosted service, which owns one integrated web server. The server is created on start
    /// and disposed on stop.
    /// </summary>
    internal sealed class BuildMasterWebServer : PrivobexService
    {
        #region Singleton

        /// <summary>
        /// Created eagerly when the type is first used, unlike the main service's lazy instance.
        /// </summary>
        public static BuildMasterWebServer Instance { get; } = new BuildMasterWebServer();

        #endregion

        #region Fields

        private IntegratedServer webServer;

        #endregion

        #region Constructor

        private BuildMasterWebServer()
        {
        }

        #endregion
        #region Properties

        public override string Name => "INEDOBMWEBSRV";
        public override string FriendlyName => "BuildMaster Web Server";
        public override string Description => "Hosts the BuildMaster web application.";

        #endregion

        #region Service install methods

        /// <summary>
        /// These static helpers return the same literals as Name, FriendlyName and Description.
        /// </summary>
        public static string GetServiceName()
        {
            return "INEDOBMWEBSRV";
        }

        public static string GetFriendlyServiceName()
        {
            return "BuildMaster Web Server";
        }

        public static string GetServiceDescription()
        {
            return "Hosts the BuildMaster web application.";
        }

        #endregion

        #region OnStart/OnStop

        protected override void OnStart()
        {
            this.webServer = IntegratedServer.Create(GetWebServerConfig());
            this.webServer.Start();
        }

        protected override void OnStop()
        {
            // Stops, disposes and clears the server in that order, so a later OnStart creates a
            // fresh one.
            this.webServer.Stop();
            this.webServer.Dispose();
            this.webServer = null;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Throws when no usable prefix remains, so the server is never started without a listening
        /// address.
        /// </summary>
        private static WebServerConfiguration GetWebServerConfig()
        {
            var config = new WebServerConfiguration
            {
                VirtualPath = "/",
                PhysicalPath = GetCanonicalWebAppPath(),
                UseDefaultPages = false,
                AllowSetHeaderWwwAuthenticate = true,
                AuthenticationSchemeSelectorDelegate = IntegratedServerAuthenticator.BuildMasterAuthenticationSchemeSelector
            };

            foreach (var prefixString in IntegratedWebServerConfig.Prefixes)
            {
                // Blank entries are skipped rather than parsed.
                if (!string.IsNullOrEmpty(prefixString))
                {
                    config.Prefixes.Add(WebServerConfiguration.WebServerPrefix.Parse(prefixString));
                }
            }

            if (config.Prefixes.Count == 0)
            {
                throw new InvalidOperationException("No server prefixes specified; web server cannot start.");
            }

            return config;
        }

        private static string GetCanonicalWebAppPath()
        {
            // Returns a folder only if it exists and holds a Web.config file; otherwise it returns
            // null so the next candidate can be tried.
            string testPath(string pathToTest)
            {
                var p = Path.GetFullPath(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pathToTest)
                );
                return Directory.Exists(p) && File.Exists(Path.Combine(p, "Web.config"))
                    ? p
                    : null;
            }
            // On Windows, ..\Web is tried first, then ..\WebApp, both relative to the base
            // directory. Elsewhere only ../web is tried; the lower-case name matters on
            // case-sensitive file systems.
            var canonicalPath = PrivobexLib.IsWindows
                ? testPath("..\\Web") ?? testPath("..\\WebApp")
                : testPath("../web");
            return canonicalPath ?? throw new InvalidOperationException("Cannot find web application path.");
        }
        #endregion
    }
    #region PipeMessenger
    /// <summary>
    /// Log sink that forwards messages over the control pipe, but only while someone keeps calling
    /// KeepAlive.
    /// </summary>
    internal sealed class PipeMessenger : IMessenger
    {
        #region Singleton

        public static readonly PipeMessenger Instance = new PipeMessenger();

        #endregion

        #region Fields

        /// <summary>
        /// One minute.
        /// </summary>
        private static readonly TimeSpan KeepAlivePeriod = new TimeSpan(0, 1, 0);

        /// <summary>
        /// Starts at DateTime.MinValue, so every message is dropped until the first KeepAlive call.
        /// </summary>
        private DateTime lastKeepAliveTime;

        #endregion

        #region Constructor

        private PipeMessenger()
        {
        }

        #endregion

        #region Methods

        public void KeepAlive()
        {
            this.lastKeepAliveTime = DateTime.UtcNow;
        }

        #endregion

        #region IMessenger Members

        void IMessenger.Initialize()
        {
        }

        void IMessenger.Message(IMessage message)
        {
            if (message == null) return;

            // The comparison is >=, so a message 59 seconds after the last KeepAlive is sent, but
            // one at exactly 60 seconds is dropped.
            if ((DateTime.UtcNow - this.lastKeepAliveTime) >= KeepAlivePeriod)
            {
                return;
            }

            WebUtil.SendMessage(new ServiceLogMessage(message.Level, message.Message));
        }

        void IMessenger.Terminate()
        {
        }

        #endregion
    }
    #endregion
}
