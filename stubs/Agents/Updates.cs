// Stand-in for the outside update-check clients (gallery, extension feed, reminder setting): JSON documents fetched over HTTP from URLs in settings.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Privobex.BuildMaster.Web.ExtensionDownloader
{
    /// <summary>
    /// The update-reminder setting: blank shows a reminder for any newer version, "never" shows none, and
    /// "skip:VERSION" shows one only for versions newer than VERSION.
    /// </summary>
    public abstract class UpdateNotificationChecker
    {
        /// <summary>The installed version updates are compared with; by default the version of the program that runs.</summary>
        public static Version InstalledVersion { get; set; } = (Assembly.GetEntryAssembly() ?? typeof(UpdateNotificationChecker).Assembly).GetName().Version;

        public static UpdateNotificationChecker CreateFromConfigValue(string value)
        {
            value = value?.Trim();
            if (string.IsNullOrEmpty(value))
                return new AlwaysShowUpdateNotification();
            if (string.Equals(value, "never", StringComparison.OrdinalIgnoreCase))
                return new NeverShowUpdateNotification();
            if (value.StartsWith("skip:", StringComparison.OrdinalIgnoreCase) && Version.TryParse(value.Substring(5), out var skipped))
                return new SkipVersionUpdateNotification(skipped);

            throw new FormatException($"Invalid update notification setting: {value}");
        }

        public abstract bool ShouldShowReminder(Version availableVersion);
    }

    public sealed class AlwaysShowUpdateNotification : UpdateNotificationChecker
    {
        public override bool ShouldShowReminder(Version availableVersion) => availableVersion != null && availableVersion > InstalledVersion;
    }

    public sealed class NeverShowUpdateNotification : UpdateNotificationChecker
    {
        public override bool ShouldShowReminder(Version availableVersion) => false;
    }

    public sealed class SkipVersionUpdateNotification : UpdateNotificationChecker
    {
        public SkipVersionUpdateNotification(Version skipped) => this.Skipped = skipped;

        public Version Skipped { get; }

        public override bool ShouldShowReminder(Version availableVersion) => availableVersion != null && availableVersion > InstalledVersion && availableVersion > this.Skipped;
    }

    public sealed class AvailableUpdates
    {
        public Version BuildMasterVersion { get; set; }
    }

    /// <summary>
    /// The product gallery: the document at the URL in setting Extensions.GalleryUrl, JSON
    /// <c>{"BuildMasterVersion": "7.1.0"}</c>.
    /// </summary>
    public static class Gallery
    {
        public static async Task<AvailableUpdates> GetAvailableUpdatesAsync(bool includeSoftware, bool includePrerelease)
        {
            var url = BuildMasterConfig.Extensions.GalleryUrl;
            if (string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException("No gallery URL is configured (Extensions.GalleryUrl).");

            return await HttpJson.GetAsync<AvailableUpdates>(url).ConfigureAwait(false);
        }
    }

    internal static class HttpJson
    {
        private static readonly HttpClient client = new HttpClient();

        public static async Task<T> GetAsync<T>(string url)
        {
            using (var response = await client.GetAsync(new Uri(url)).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{url} answered {(int)response.StatusCode} {response.ReasonPhrase}.");

                return JsonConvert.DeserializeObject<T>(body, new VersionConverter()) ?? throw new FormatException($"{url} returned no document.");
            }
        }
    }
}

namespace Privobex.BuildMaster.Den
{
    using Privobex.BuildMaster.Web.ExtensionDownloader;

    public sealed class DenExtension
    {
        public string Name { get; set; }
        public Version Version { get; set; }
    }

    /// <summary>Extension feed client: the document at the feed URL, a JSON array <c>[{"Name": "X", "Version": "1.2.0"}]</c>.</summary>
    public sealed class PrivobexDenClient
    {
        private readonly string feedUrl;

        public PrivobexDenClient(string feedUrl) => this.feedUrl = feedUrl;

        public async Task<IEnumerable<DenExtension>> GetExtensionsAsync()
        {
            if (string.IsNullOrWhiteSpace(this.feedUrl))
                throw new InvalidOperationException("No extension update feed URL is configured (Extensions.UpdateFeedUrl).");

            return await HttpJson.GetAsync<List<DenExtension>>(this.feedUrl).ConfigureAwait(false);
        }
    }
}
