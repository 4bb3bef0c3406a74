/*
 * Runs a periodic check for product and extension updates and records in configuration whether an
 * update reminder should be shown. On each run it reads the notification setting and stops at once
 * if reminders are turned off. Otherwise it lists installed extensions and builds an XML report of
 * usage counts from the database. It sends that report with the update query and compares the
 * versions that come back with installed ones. The report is built by GetUsageData from two
 * helpers: one classifies each server by agent type and one derives an instance id from the
 * machine name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web;
using Privobex.Data;
using Privobex.Diagnostics;
using Gallery = Privobex.BuildMaster.Web.ExtensionDownloader.Gallery;
using ExtensionInfo = Privobex.BuildMaster.Web.ExtensionDownloader.Gallery.ExtensionInfo;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Scheduled executer whose only state is the shared configuration flag
    /// BuildMasterConfig.Extensions.ShowReminder; no fields are kept between runs.
    /// </summary>
    internal sealed class ExtensionUpdateExecuter : global::Privobex.TimedExecuter
    {
        /// <summary>
        /// Returns true, so besides the timed schedule this executer reports that it accepts
        /// triggered runs.
        /// </summary>
        public override bool AllowTrigger => true;
        protected override int Throttle => 43200; // 12 hours
        protected override int StartupDelay => 120; // 2 minutes

        /// <summary>
        /// Does all its work synchronously and always returns an already completed task. Any
        /// exception inside the try block is caught and logged, so a failed check does not fault
        /// the task. If the failure comes after the flag is first written, the product-only
        /// reminder value stays in place.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellationToken, object triggeredArguments)
        {
            try
            {
                // The checker is built from the stored NextCheck setting. With reminders disabled
                // the method returns before any network or database work and leaves ShowReminder
                // untouched.
                var checker = UpdateNotificationChecker.CreateFromConfigValue(BuildMasterConfig.Extensions.NextCheck);
                if (checker is NeverShowUpdateNotification)
                {
                    return Task.FromResult<object>(null);
                }

                Logger.Information("Checking for extension and BuildMaster software updates...");
                // The installed set is keyed by extension name; its values are compared by Name
                // against the gallery's reply below.
                var installed = Gallery.GetInstalledExtensions();
                // Drops entries without a name or version so the usage report can read x.Name and
                // x.Version.ToString() without null checks.
                var extensions = installed.Values.Where(x => x != null && x.Name != null && x.Version != null);

                // GetUsageData returns null if any database query fails, and that null is passed
                // on to the update query as it is.
                var data = GetUsageData(Environment.OSVersion.ToString(), IntegratedWebServerConfig.Enabled, extensions);
                var updates = Gallery.GetAvailableUpdates(true, false, data);
                // This is set from the product version first, and the extension loop can then
                // turn it on. When every extension is current, the product's value stands.
                var showProductReminder = checker.ShouldShowReminder(updates.BuildMasterVersion);
                // Written before the extension loop so the product-based value is already saved if
                // that loop returns early.
                BuildMasterConfig.Extensions.ShowReminder = showProductReminder;

                foreach (var ext in installed.Values)
                {
                    // An extension counts as outdated only when the gallery lists the same name
                    // with a strictly higher version. Names the gallery does not return are
                    // skipped.
                    if (updates.Extensions.ContainsKey(ext.Name) && ext.Version < updates.Extensions[ext.Name].Version)
                    {
                        // The first outdated extension forces the reminder on and ends the run, so
                        // the "up to date" message below is not logged.
                        BuildMasterConfig.Extensions.ShowReminder = true;
                        return Task.FromResult<object>(null);
                    }
                }

                Logger.Information("All extensions are up to date.");
                // Reached only when no extension is outdated, so only the product version check
                // decides the reminder.
                BuildMasterConfig.Extensions.ShowReminder = showProductReminder;
            }
            catch (Exception ex)
            {
                // Logs only the exception message, without the stack trace.
                Logger.Warning(ex.Message);
            }

            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Collects counts from many database queries through one Context and shapes them into a
        /// single "BuildMaster" XML element. Most counts are computed here; the rest come from the
        /// BuildMaster_GetUsageInfo row.
        /// </summary>
        private XDocument GetUsageData(string operatingSystem, bool integratedWebServer, IEnumerable<ExtensionInfo> extensions)
        {
            try
            {
                using (var context = new Context())
                {
                    int appCount = context.Applications_SearchApplications(null).Count();
                    int appGroupCount = context.ApplicationGroups_GetApplicationGroups().Count();
                    var envResults = context.Environments_GetEnvironmentsAndServers(YNIndicator.No, YNIndicator.No);
                    int envCount = envResults.Environments_Extended.Count;
                    int svrCount = envResults.Servers.Count;

                    // Servers are grouped by the label from GetServerOrAgentType, and the null
                    // label for agents without configuration is dropped. Server types missing from
                    // the dictionary are written as 0 by GetValueOrDefault.
                    Dictionary<string, int> serverOrAgentCounts = envResults.Servers.GroupBy(s => GetServerOrAgentType(s), StringComparer.OrdinalIgnoreCase).Where(g => g.Key != null).ToDictionary(g => g.Key, g => g.Count());

                    var users = context.Users_GetUsers();
                    int usersCount = users.Users.Count;
                    // Counts distinct group names, so a group that appears in several rows of
                    // UserGroups is counted once.
                    int groupsCount = users.UserGroups.Select(g => g.Group_Name).Distinct().Count();
                    int userDirId = BuildMasterConfig.Web.UserDirectoryId;
                    // Any user directory id other than 1 is reported as LDAP "Y".
                    bool ldapEnabled = userDirId != 1;
                    // Materialised because the privilege list is counted four times in the
                    // Security element.
                    var privileges = context.Security_GetPrivileges(userDirId, null).ToList();

                    int scriptCount = context.Scripts_GetScripts(null, Privobex.Data.YNIndicator.No).Count();

                    var deploymentPlans = context.Plans_GetDeploymentPlans(Privobex.Data.YNIndicator.Yes).DeploymentPlans;
                    int deployPlanCount = deploymentPlans.Count;
                    // Plans with a non-empty name count as global and the rest as anonymous; for
                    // example 10 plans with 7 named gives Global 7 and Anonymous 3.
                    int globalPlanCount = deploymentPlans.Count(p => !string.IsNullOrEmpty(p.DeploymentPlan_Name));
                    int anonPlanCount = deployPlanCount - globalPlanCount;

                    int eventListenerCount = context.EventListeners_GetEventListeners(null).EventListeners.Count;
                    int retentionPolicyCount = context.RetentionPolicies_GetRetentionPolicies(YNIndicator.No).Count();

                    var configFiles = context.ConfigurationFiles_GetConfigurationFiles(null, null, YNIndicator.No, YNIndicator.Yes, YNIndicator.No);
                    int configFileCount = configFiles.ConfigurationFiles_Extended.Count;
                    // Instance rows are split by Template_Indicator into Instances and Templates,
                    // while Count reports files, not instances.
                    int configFileInstanceCount = configFiles.ConfigurationFileInstances_Extended.Count(c => c.Template_Indicator == false);
                    int configFileTemplateCount = configFiles.ConfigurationFileInstances_Extended.Count(c => c.Template_Indicator == true);

                    int changeControlCount = context.ChangeControls_GetChangeControls(null, null, YNIndicator.No, null).ChangeControls_Extended.Count;

                    var schedules = context.BuildSchedules_GetBuildSchedules(null, null);
                    // Grouped by schedule type. The total sums every type, including any not
                    // reported as S, U or R; for example 2 SCM-triggered and 1 recurring gives
                    // Count 3, S 2, U 0, R 1.
                    var schedulesByType = schedules.GroupBy(b => b.Schedule_Type).ToDictionary(g => g.Key, g => g.Count());
                    int allSchedulesCount = schedulesByType.Values.Sum();

                    var providers = context.Providers_GetProviders(null, null, null);
                    // Counted per provider type code. Only issue-tracking and source-control
                    // totals get their own attributes, named by those type codes, while Count
                    // covers every type.
                    var providersByType = providers.GroupBy(p => p.ProviderType_Code).ToDictionary(g => g.Key, g => g.Count());
                    int allProvidersCount = providersByType.Values.Sum();

                    // Materialised because the issue list is counted twice; External is the total
                    // minus those flagged as built in.
                    var issues = context.Issues_GetIssues(null, null, null).ToList();
                    int allIssuesCount = issues.Count;
                    int builtInIssuesCount = issues.Count(i => (bool)i.BuildMasterIssue_Indicator);
                    int externalIssuesCount = issues.Count - builtInIssuesCount;

                    // This count is written as attribute "D" of the Providers element.
                    int userDirCount = context.UserDirectories_GetDirectories().Count();

                    var info = context.BuildMaster_GetUsageInfo();

                    return new XDocument(
                        new XElement(
                            "BuildMaster",
                            new XAttribute("Version", typeof(ExtensionDownloader).Assembly.GetName().Version.ToString()),
                            new XAttribute("Instance", GetInstanceId()),
                            new XAttribute("OS", operatingSystem),
                            new XAttribute("IWS", integratedWebServer ? "Y" : "N"),
                            new XAttribute("SqlServerVersion", info.SqlServerVersion_Text),
                            new XElement(
                                "Applications",
                                new XAttribute("Count", appCount),
                                new XAttribute("WithIssueTrackers", info.ApplicationsWithIssueTrackers_Count)
                            ),
                            new XElement("ApplicationGroups", new XAttribute("Count", appGroupCount)),
                            new XElement(
                                "Deployables",
                                new XAttribute("Count", info.Deployables_Count),
                                new XAttribute("Imported", info.DeployablesImported_Count),
                                new XAttribute("Dependencies", info.DeployableDependencies_Count)
                            ),
                            new XElement("Environments", new XAttribute("Count", envCount)),
                            new XElement(
                                "Servers",
                                new XAttribute("Count", svrCount),
                                new XAttribute("Local", serverOrAgentCounts.GetValueOrDefault("Local")),
                                new XAttribute("LegacyTcp", serverOrAgentCounts.GetValueOrDefault("LegacyTcp")),
                                new XAttribute("Soap", serverOrAgentCounts.GetValueOrDefault("Soap")),
                                new XAttribute("Ssh", serverOrAgentCounts.GetValueOrDefault("Ssh")),
                                new XAttribute("Groups", serverOrAgentCounts.GetValueOrDefault("Groups")),
                                new XAttribute("Pools", serverOrAgentCounts.GetValueOrDefault("Pools"))
                            ),
                            new XElement(
                                "Security",
                                new XAttribute("Users", usersCount),
                                new XAttribute("Groups", groupsCount),
                                new XAttribute("LDAP", ldapEnabled ? "Y" : "N"),
                                new XAttribute("Privileges", privileges.Count),
                                new XAttribute("ApplicationScopedPrivileges", privileges.Count(p => p.Application_Id != null)),
                                new XAttribute("EnvironmentScopedPrivileges", privileges.Count(p => p.Environment_Id != null)),
                                new XAttribute("ApplicationGroupScopedPrivileges", privileges.Count(p => p.ApplicationGroup_Id != null))
                            ),
                            new XElement("Scripts", new XAttribute("Count", scriptCount)),
                            new XElement(
                                "DeploymentPlans",
                                new XAttribute("Count", deployPlanCount),
                                new XAttribute("Global", globalPlanCount),
                                new XAttribute("Anonymous", anonPlanCount)
                            ),
                            new XElement("EventListeners", new XAttribute("Count", eventListenerCount)),
                            new XElement("RetentionPolicies", new XAttribute("Count", retentionPolicyCount)),
                            new XElement(
                                "ConfigurationFiles",
                                new XAttribute("Count", configFileCount),
                                new XAttribute("Instances", configFileInstanceCount),
                                new XAttribute("Templates", configFileTemplateCount)
                            ),
                            new XElement("ChangeScripts", new XAttribute("Count", info.ChangeScripts_Count)),
                            new XElement("ChangeControls", new XAttribute("Count", changeControlCount)),
                            new XElement(
                                "AutomaticBuilds",
                                new XAttribute("Count", allSchedulesCount),
                                new XAttribute("S", schedulesByType.GetValueOrDefault(BuildScheduleTypes.ScmTriggered)),
                                new XAttribute("U", schedulesByType.GetValueOrDefault(BuildScheduleTypes.UrlTriggered)),
                                new XAttribute("R", schedulesByType.GetValueOrDefault(BuildScheduleTypes.Recurring))
                            ),
                            new XElement(
                                "Providers",
                                new XAttribute("Count", allProvidersCount),
                                new XAttribute("D", userDirCount),
                                new XAttribute(ProviderTypes.IssueTracking, providersByType.GetValueOrDefault(ProviderTypes.IssueTracking)),
                                new XAttribute(ProviderTypes.SourceControl, providersByType.GetValueOrDefault(ProviderTypes.SourceControl))
                            ),
                            new XElement(
                                "Issues",
                                new XAttribute("Count", allIssuesCount),
                                new XAttribute("BuiltIn", builtInIssuesCount),
                                new XAttribute("External", externalIssuesCount)
                            ),
                            new XElement(
                                "Extensions",
                                new XAttribute("Count", extensions.Count()),
                                extensions.Select(x => new XElement("Extension", new XAttribute("Name", x.Name), new XAttribute("Version", x.Version.ToString())))
                            )
                        )
                    );
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception text as details and returns null, so the update check
                // still goes ahead without usage data.
                this.LogWithDetails(MessageLevel.Warning, "Could not create anonymous usage data: " + ex.Message, ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Maps a server to the label used in the Servers element: "Groups" or "Pools" by type
        /// code, otherwise the agent name read from its configuration text.
        /// </summary>
        private static string GetServerOrAgentType(Servers server)
        {
            // Agent configurations are expected to begin with this text, followed by the agent
            // name and a dot.
            const string agentPrefix = "<Privobex.BuildMaster.Extensibility.Agents.";

            if (server.ServerType_Code == ServerTypeCodes.Group)
                return "Groups";
            if (server.ServerType_Code == ServerTypeCodes.Pool)
                return "Pools";

            string agentConfigName = server.Agent_Configuration;

            // no agent configuration means that it's an agent that is awaiting connection
            if (string.IsNullOrEmpty(agentConfigName) || agentConfigName.Length < agentPrefix.Length)
                return null;

            // Skips the prefix without checking it matches. For example,
            // "<Privobex.BuildMaster.Extensibility.Agents.Ssh.SshAgentConfiguration" leaves
            // "Ssh.SshAgentConfiguration".
            string agentName = agentConfigName.Substring(agentPrefix.Length);

            // Keeps the text up to the first dot; with the example above this gives "Ssh", which
            // matches the "Ssh" attribute lookup.
            return agentName.Substring(0, agentName.IndexOf('.'));
        }

        /// <summary>
        /// Derives a stable id from the machine name, so the same machine always reports the same
        /// Instance value.
        /// </summary>
        private static string GetInstanceId()
        {
            // The hash provider is disposed when the using block ends.
            using (var provider = new SHA1CryptoServiceProvider())
            {
                var bytes = provider.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                // Each of the 20 SHA-1 bytes becomes two uppercase hex digits, giving a
                // 40-character string.
                return string.Join(string.Empty, bytes.Select(b => b.ToString("X2")));
            }
        }
    }
}
