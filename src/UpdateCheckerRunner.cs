/*
 * Checks twice a day, first two minutes after startup, whether a newer product release or newer
 * versions of installed extensions exist, and stores the outcome as reminder flags in the
 * configuration. A stored next-check setting can switch the whole check off. Product versions come
 * from the gallery; extension versions come from a feed client built from the configured update
 * URL, and installed extensions are matched to them by name. Any failure is logged as a warning
 * and the run ends quietly.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Web.ExtensionDownloader;
using Privobex.BuildMaster.Den;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Update Checker")]
    [Description("Checks for updated versions of BuildMaster and installed extensions.")]
    internal sealed class UpdateCheckerRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromHours(12);
        public override TimeSpan StartupDelay => TimeSpan.FromMinutes(2);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            try
            {
                var nextCheck = UpdateNotificationChecker.CreateFromConfigValue(BuildMasterConfig.Extensions.NextCheck);
                // When the setting says never to show update notifications, nothing is fetched and
                // both reminder flags keep their previous values.
                if (nextCheck is NeverShowUpdateNotification)
                    return;

                this.LogInformation("Checking for extension and BuildMaster software updates...");

                var updates = await Gallery.GetAvailableUpdatesAsync(true, false);

                // Whether the product reminder shows depends on the next-check setting as well as
                // on the latest version returned.
                BuildMasterConfig.System.SoftwareUpdateAvailable = nextCheck.ShouldShowReminder(updates.BuildMasterVersion);

                var denApi = new PrivobexDenClient(BuildMasterConfig.Extensions.UpdateFeedUrl);

                var installedExtensions = Extensibility.ExtensionsManager.GetExtensions();
                var availableExtensions = await denApi.GetExtensionsAsync();

                // An inner join on name means installed extensions missing from the feed are
                // ignored, and only strictly newer remote versions count; for example, installed
                // 2.1 against remote 2.0 yields no entry.
                var updatableExtensions = (from e in installedExtensions
                                          join d in availableExtensions on e.Name equals d.Name
                                          select new { InstalledExtension = e, RemoteExtension = d } into a
                                          where a.RemoteExtension.Version > a.InstalledExtension.LoadResult.Version
                                          select (a.InstalledExtension, a.RemoteExtension)).ToList();

                if (updatableExtensions.Any())
                {
                    BuildMasterConfig.Extensions.ShowReminder = true;

                    foreach (var u in updatableExtensions)
                    {
                        this.LogInformation($"Installed extension '{u.InstalledExtension.Name}' (v{u.InstalledExtension.LoadResult.Version}) has an update available (v{u.RemoteExtension.Version})");
                    }
                }
                else
                {
                    BuildMasterConfig.Extensions.ShowReminder = false;
                    this.LogInformation("All extensions are up-to-date.");
                }
            }
            catch (Exception ex)
            {
                // Errors from any step, including both network calls, end up here, and a flag
                // already assigned earlier in the run keeps its new value.
                Logger.Warning(ex.Message);
            }
        }
    }
}
