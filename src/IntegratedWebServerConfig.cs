/*
 * Reads integrated web server settings from appSettings, each under "IntegratedWebServer." plus
 * the calling property's name, which CallerMemberName supplies, so renaming a property changes the
 * key it reads. Enabled falls back to SharedConfig when its value is missing or not a valid
 * boolean. Prefixes falls back to SharedConfig when the stored array is null or empty. The two
 * string properties return null when their key is absent.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Configuration;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal static class IntegratedWebServerConfig
    {
        public static bool Enabled => ReadAppSettingsBool() ?? SharedConfig.WebServerEnabled;
        public static IReadOnlyList<string> Prefixes => ReadAppSettingsArray() ?? SharedConfig.WebServerUrls;
        public static string WebAppPath => ReadAppSettingsString();
        public static string ReservationUser => ReadAppSettingsString();
        private static string ReadAppSettingsString([CallerMemberName] string keyName = null) => ConfigurationManager.AppSettings["IntegratedWebServer." + keyName];
        private static bool? ReadAppSettingsBool([CallerMemberName] string keyName = null) => bool.TryParse(ReadAppSettingsString(keyName), out bool value) ? new bool?(value) : null;
        private static IReadOnlyList<string> ReadAppSettingsArray([CallerMemberName] string keyName = null)
        {
            var raw = Persistence.DeserializeToStringArray(ReadAppSettingsString(keyName));
            // An empty list counts as unset, so the shared URLs still apply.
            return raw == null || raw.Length == 0 ? null : raw;
        }
    }
}
