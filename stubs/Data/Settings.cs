// Stand-in for the outside application settings (BuildMasterConfig, CoreConfig, SharedConfig, DatabaseConfigSource): BuildMasterConfig values are rows of the data store's Configuration table, CoreConfig and SharedConfig read App.config.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// Settings stored in the Configuration table (Key_Name "Section.Key", Value_Text), read once per process and
    /// cached until InvalidateCache. A relative path setting resolves under CoreConfig.BaseWorkingDirectory.
    /// </summary>
    public static class BuildMasterConfig
    {
        private static readonly object sync = new object();
        private static Dictionary<string, string> cache;

        /// <summary>The stored text of "Section.Key", or null.</summary>
        public static string ReadValue(string key)
        {
            Dictionary<string, string> values;
            lock (sync)
                values = cache;
            if (values == null)
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in DB.Configuration_GetValues().Where(r => r.Key_Name != null))
                    values[row.Key_Name] = row.Value_Text;
                lock (sync)
                    cache = values;
            }

            return values.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>Stores "Section.Key" (null deletes it).</summary>
        public static void WriteValue(string key, object value)
        {
            DB.Configuration_SetValue(key, value is bool flag ? (flag ? "true" : "false") : value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
            InvalidateCache();
        }

        public static void InvalidateCache()
        {
            lock (sync)
                cache = null;
        }

        /// <summary>
        /// The value, or null when the store cannot be reached: settings the service reads before its database probe
        /// (diagnostics, extensions) must not stop it from starting.
        /// </summary>
        private static string ReadValueOrNull(string key)
        {
            try
            {
                return ReadValue(key);
            }
            catch (SqlException)
            {
                return null;
            }
        }

        private static int Int(string key, int defaultValue, Func<string, string> read = null) => int.TryParse((read ?? ReadValue)(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;

        private static bool Bool(string key, Func<string, string> read = null) => bool.TryParse((read ?? ReadValue)(key)?.Trim(), out bool value) && value;

        private static string PathValue(string key, string defaultPath = null, Func<string, string> read = null)
        {
            var path = (read ?? ReadValue)(key);
            path = string.IsNullOrWhiteSpace(path) ? defaultPath : path;
            return path == null ? null : Path.Combine(CoreConfig.BaseWorkingDirectory, path);
        }

        public static class Service
        {
            public static string Name => ReadValue("Service.Name") ?? "BuildMaster";
            /// <summary>Read from App.config (appSettings Service.CrashOnDbFailure): it decides what a database failure does.</summary>
            public static bool CrashOnDbFailure => bool.TryParse(ConfigurationManager.AppSettings["Service.CrashOnDbFailure"], out bool value) && value;
            public static bool RestartRequested
            {
                get => Bool("Service.RestartRequested");
                set => WriteValue("Service.RestartRequested", value);
            }
            public static bool DelayExecutionsWhenRestartRequested => Bool("Service.DelayExecutionsWhenRestartRequested");
            /// <summary>Seconds between runs of each runner.</summary>
            public static int PlanExecuterThrottle => Int("Service.PlanExecuterThrottle", 10);
            public static int AgentUpdaterThrottle => Int("Service.AgentUpdaterThrottle", 300);
            public static int EventListenerThrottle => Int("Service.EventListenerThrottle", 30);
            public static int PromotionRequirementVerifierThrottle => Int("Service.PromotionRequirementVerifierThrottle", 60);
            public static int RepositoryMonitorThrottle => Int("Service.RepositoryMonitorThrottle", 60);
        }

        public static class Diagnostics
        {
            public static int CeipEnabled => Int("Diagnostics.CeipEnabled", 0, ReadValueOrNull);
        }

        public static class Extensions
        {
            public static string ExtensionsPath => PathValue("Extensions.ExtensionsPath", "Extensions", ReadValueOrNull);
            public static bool UseNewExtensionLoader => Bool("Extensions.UseNewExtensionLoader", ReadValueOrNull);
            public static string CommonCachePath => PathValue("Extensions.CommonCachePath", "ExtensionsCache", ReadValueOrNull);
            public static string BuiltInExtensionsPath => PathValue("Extensions.BuiltInExtensionsPath", "BuiltInExtensions", ReadValueOrNull);
            public static string NextCheck => ReadValue("Extensions.NextCheck");
            public static string UpdateFeedUrl => ReadValue("Extensions.UpdateFeedUrl");
            public static string GalleryUrl => ReadValue("Extensions.GalleryUrl");
            public static bool ShowReminder
            {
                get => Bool("Extensions.ShowReminder");
                set => WriteValue("Extensions.ShowReminder", value);
            }
        }

        public static class System
        {
            public static bool SoftwareUpdateAvailable
            {
                get => Bool("System.SoftwareUpdateAvailable");
                set => WriteValue("System.SoftwareUpdateAvailable", value);
            }
        }

        public static class Web
        {
            /// <summary>Read from the store, not the cache: the service reads it to probe the database.</summary>
            public static int UserDirectoryId
            {
                get => Int("Web.UserDirectoryId", 1, key => DB.Configuration_GetValues().LastOrDefault(r => string.Equals(r.Key_Name, key, StringComparison.OrdinalIgnoreCase))?.Value_Text);
                set => WriteValue("Web.UserDirectoryId", value);
            }
            public static bool IntegratedAuthenticationEnabled
            {
                get => Bool("Web.IntegratedAuthenticationEnabled");
                set => WriteValue("Web.IntegratedAuthenticationEnabled", value);
            }
        }

        public static class Proxy
        {
            /// <summary>With Proxy.UseProxy true, a proxy at Proxy.Address (with Proxy.UserName/Proxy.Password); otherwise the current default proxy.</summary>
            public static IWebProxy CreateFromConfig()
            {
                if (!Bool("Proxy.UseProxy") || string.IsNullOrWhiteSpace(ReadValue("Proxy.Address")))
                    return WebRequest.DefaultWebProxy;
                var proxy = new WebProxy(ReadValue("Proxy.Address"), Bool("Proxy.BypassLocal"));
                if (!string.IsNullOrEmpty(ReadValue("Proxy.UserName")))
                    proxy.Credentials = new NetworkCredential(ReadValue("Proxy.UserName"), ReadValue("Proxy.Password"));
                return proxy;
            }
        }

        public static class Agents
        {
            public static string InstanceId => ReadValue("Agents.InstanceId");
        }

        public static class Artifacts
        {
            public static string BasePath => PathValue("Artifacts.BasePath");
        }

        public static class InfrastructureSync
        {
            public static bool Enabled => Bool("InfrastructureSync.Enabled");
            /// <summary>Seconds.</summary>
            public static int Frequency => Int("InfrastructureSync.Frequency", 3600);
            public static string SecureResourceName => ReadValue("InfrastructureSync.SecureResourceName");
            public static bool DryRun => Bool("InfrastructureSync.DryRun");
        }

        public static class Retention
        {
            public static int KeepLastSystemExecutionCount => Int("Retention.KeepLastSystemExecutionCount", 1000);
            public static bool VerboseLoggingEnabled => Bool("Retention.VerboseLoggingEnabled");
        }
    }
}

namespace Privobex.BuildMaster.Configuration
{
    /// <summary>App.config appSettings Core.*: the data file and the base working directory (relative paths resolve from the executable's folder).</summary>
    public static class CoreConfig
    {
        /// <summary>The data file (a path, or "Data Source=path").</summary>
        public static string DbConnectionString => ConfigurationManager.AppSettings["Core.DbConnectionString"];

        public static string BaseWorkingDirectory
        {
            get
            {
                var path = ConfigurationManager.AppSettings["Core.BaseWorkingDirectory"];
                return Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? Path.Combine(Path.GetTempPath(), "BuildMaster") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
            }
        }
    }

    /// <summary>App.config appSettings Shared.*: settings shared with the web application.</summary>
    public static class SharedConfig
    {
        public static SecureString EncryptionKey
        {
            get
            {
                var key = new SecureString();
                foreach (char c in ConfigurationManager.AppSettings["Shared.EncryptionKey"] ?? string.Empty)
                    key.AppendChar(c);
                key.MakeReadOnly();
                return key;
            }
        }

        public static bool WebServerEnabled => bool.TryParse(ConfigurationManager.AppSettings["Shared.WebServerEnabled"], out bool value) && value;

        /// <summary>Separated by ';' or ','.</summary>
        public static IReadOnlyList<string> WebServerUrls => (ConfigurationManager.AppSettings["Shared.WebServerUrls"] ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).ToArray();
    }
}

namespace Privobex.BuildMaster.Configuration.Sources
{
    /// <summary>Reads and writes "Section.Key" rows of the data store's Configuration table (the same values as BuildMasterConfig).</summary>
    public sealed class DatabaseConfigSource : Privobex.Configuration.Sources.IConfigSource
    {
        public string ReadValue(string section, string key) => BuildMasterConfig.ReadValue(section + "." + key);

        public void WriteValue(string section, string key, string value) => BuildMasterConfig.WriteValue(section + "." + key, value);
    }
}
