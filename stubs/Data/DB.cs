// Stand-in for the outside database access layer (Privobex.BuildMaster.Data.DB): each stored procedure the program calls, done over the rows of the JSON data store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        #region Store helpers
        private static DataStore Store => DataStore.Current;

        /// <summary>Reads the store under its lock.</summary>
        public static T Read<T>(Func<T> query) => Store.Run(query);

        /// <summary>Writes under the store's lock, then saves (or leaves the save to the open transaction's commit).</summary>
        public static T Write<T>(Func<T> change)
        {
            var store = Store;
            return store.Run(() =>
            {
                var result = change();
                store.Saved();
                return result;
            });
        }

        private static void Write(Action change) => Write(() => { change(); return 0; });

        /// <summary>The rows of a table; call inside Read or Write.</summary>
        public static IEnumerable<JObject> Rows(string table) => Store.Table(table).Cast<JObject>().ToList();

        public static List<T> As<T>(this IEnumerable<JObject> rows) => rows.Where(r => r != null).Select(r => r.ToObject<T>()).ToList();

        private static T One<T>(JObject row) where T : class => row?.ToObject<T>();

        /// <summary>Column equals value (as text, ignoring case); a null value matches every row.</summary>
        private static bool Match(JObject row, string column, object value)
        {
            return value == null || string.Equals((string)row[column], Convert.ToString(value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        private static bool YN(JObject row, string column) => YNIndicator.Parse(row[column]);

        private static JObject ById(string table, string column, int? id) => id == null ? null : Store.Table(table).Cast<JObject>().FirstOrDefault(r => (int?)r[column] == id);

        /// <summary>Inserts a row, giving it the next id in idColumn when one is named; returns the id.</summary>
        public static int Insert(DB.Context context, string table, string idColumn, JObject row)
        {
            var rows = Store.Table(table);
            int id = 0;
            if (idColumn != null)
            {
                id = rows.Cast<JObject>().Select(r => (int?)r[idColumn] ?? 0).DefaultIfEmpty(0).Max() + 1;
                row[idColumn] = id;
            }

            rows.Add(row);
            context?.Undo(() => rows.Remove(row));
            return id;
        }

        public static void Set(DB.Context context, JObject row, string column, object value)
        {
            var old = row[column]?.DeepClone();
            row[column] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            context?.Undo(() =>
            {
                if (old == null)
                    row.Remove(column);
                else
                    row[column] = old;
            });
        }

        public static int Delete(DB.Context context, string table, Func<JObject, bool> predicate)
        {
            var rows = Store.Table(table);
            var removed = rows.Cast<JObject>().Where(predicate).ToList();
            foreach (var row in removed)
            {
                int index = rows.IndexOf(row);
                rows.RemoveAt(index);
                context?.Undo(() => rows.Insert(Math.Min(index, rows.Count), row));
            }

            return removed.Count;
        }

        /// <summary>Joins rows: columns of later rows fill the columns the earlier ones lack.</summary>
        private static JObject Join(params JObject[] parts)
        {
            var joined = new JObject();
            foreach (var part in parts.Where(p => p != null))
            {
                foreach (var column in part.Properties())
                {
                    if (joined[column.Name] == null || joined[column.Name].Type == JTokenType.Null)
                        joined[column.Name] = column.Value.DeepClone();
                }
            }

            return joined;
        }

        private static JObject Pick(JObject row, params string[] columns) => row == null ? null : new JObject(columns.Where(c => row[c] != null).Select(c => new JProperty(c, row[c])));

        private static JObject ApplicationJ(int? applicationId)
        {
            var app = ById("Applications", "Application_Id", applicationId);
            return app == null ? null : Join(app, Pick(ById("ApplicationGroups", "ApplicationGroup_Id", (int?)app["ApplicationGroup_Id"]), "ApplicationGroup_Name"));
        }

        /// <summary>A release joined with its application; a release without a name is named by its number.</summary>
        private static JObject ReleaseJ(JObject release) => release == null ? null : Join(release, ApplicationJ((int?)release["Application_Id"]), new JObject { ["Release_Name"] = release["Release_Number"] });

        private static JObject BuildJ(JObject build) => build == null ? null : Join(build, ReleaseJ(ById("Releases", "Release_Id", (int?)build["Release_Id"])));

        private static JObject PromotionJ(JObject promotion) => promotion == null ? null : Join(promotion, BuildJ(ById("Builds", "Build_Id", (int?)promotion["Build_Id"])));

        /// <summary>An execution row joined with its promotion, build, release, application, environment, repository monitor and server.</summary>
        private static JObject ExecutionJ(JObject exec)
        {
            if (exec == null)
                return null;
            var promotion = ById("BuildPromotions", "Promotion_Id", (int?)exec["Promotion_Id"]);
            var build = ById("Builds", "Build_Id", (int?)exec["Build_Id"] ?? (int?)promotion?["Build_Id"]);
            return Join(
                exec,
                Pick(promotion, "Build_Id", "PipelineStage_Name"),
                BuildJ(build),
                ApplicationJ((int?)exec["Application_Id"]),
                Pick(ById("Environments", "Environment_Id", (int?)exec["Environment_Id"]), "Environment_Name"),
                Pick(ById("RepositoryMonitors", "RepositoryMonitor_Id", (int?)exec["RepositoryMonitor_Id"]), "RepositoryMonitor_Name"),
                Pick(ById("Servers", "Server_Id", (int?)exec["Server_Id"]), "Server_Name")
            );
        }

        private static T Execution<T>(int executionId, string mode) where T : class
        {
            return Read(() => One<T>(ExecutionJ(Rows("Executions").FirstOrDefault(e => (int?)e["Execution_Id"] == executionId && Match(e, "ExecutionMode_Code", mode)))));
        }

        private static int CreateExecution(DB.Context context, string mode, JObject columns)
        {
            columns["ExecutionMode_Code"] = mode;
            columns["ExecutionRunState_Code"] = ExecutionRunState.Pending;
            columns["CreatedOn_Date"] = DateTime.UtcNow;
            return Insert(context, "Executions", "Execution_Id", columns);
        }

        /// <summary>Deletes executions with their log scopes, log entries and variables.</summary>
        private static void DeleteExecutions(DB.Context context, ICollection<int> ids)
        {
            if (ids.Count == 0)
                return;
            bool of(JObject r) => ids.Contains((int?)r["Execution_Id"] ?? 0);
            foreach (var table in new[] { "ExecutionLogEntries", "ExecutionLogScopes", "VariableValues", "Executions" })
                Delete(context, table, of);
        }

        private static List<int> ExecutionIdsOfBuild(int buildId, int? environmentId)
        {
            var promotions = Rows("BuildPromotions").Where(p => (int?)p["Build_Id"] == buildId).Select(p => (int)p["Promotion_Id"]).ToHashSet();
            return Rows("Executions")
                .Where(e => (int?)e["Build_Id"] == buildId || promotions.Contains((int?)e["Promotion_Id"] ?? 0))
                .Where(e => Match(e, "Environment_Id", environmentId))
                .Select(e => (int)e["Execution_Id"])
                .ToList();
        }
        #endregion

        #region Settings and security
        /// <summary>
        /// The stored directories as directory objects carrying their ids, so a caller can compare a stored directory's type
        /// with the one it wants. A row whose type is not loaded in this process is left out.
        /// </summary>
        public static IEnumerable<UserDirectory> UserDirectories_GetDirectories() => Read(() => Rows("UserDirectories").Select(row =>
        {
            UserDirectory directory;
            try
            {
                directory = ((string)row["UserDirectory_Configuration"]).DeserializeFromPersistedObjectXml() as UserDirectory;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            if (directory != null)
                directory.UserDirectory_Id = (int)row["UserDirectory_Id"];
            return directory;
        }).Where(d => d != null).ToList());

        public static void UserDirectories_CreateOrUpdateDirectory(string name, string configurationXml, int userDirectoryId)
        {
            Write(() =>
            {
                var row = ById("UserDirectories", "UserDirectory_Id", userDirectoryId);
                if (row == null)
                    Store.Table("UserDirectories").Add(row = new JObject { ["UserDirectory_Id"] = userDirectoryId });
                row["UserDirectory_Name"] = name;
                row["UserDirectory_Configuration"] = configurationXml;
            });
        }

        public static void Users_CreateOrUpdateGroup(string groupName, string description)
        {
            Write(() =>
            {
                var row = Rows("Groups").FirstOrDefault(g => Match(g, "Group_Name", groupName));
                if (row == null)
                    Store.Table("Groups").Add(row = new JObject { ["Group_Name"] = groupName });
                row["Group_Description"] = description;
            });
        }

        public static Outputs.UserList Users_GetUser(string userName) => Read(() => new Outputs.UserList { Users = Rows("Users").Where(u => Match(u, "User_Name", userName)).As<Users>() });

        public static void Users_CreateOrUpdateUser(string userName, string displayName, string groupsXml, string emailAddress, YNIndicator disabled)
        {
            Write(() =>
            {
                var row = Rows("Users").FirstOrDefault(u => Match(u, "User_Name", userName));
                if (row == null)
                    Store.Table("Users").Add(row = new JObject { ["User_Name"] = userName });
                row["Display_Name"] = displayName;
                row["Groups_Xml"] = groupsXml;
                row["Email_Address"] = emailAddress;
                row["Disabled_Indicator"] = disabled.ToString();
            });
        }

        public static void Users_SetPassword(string userName, byte[] passwordHash, byte[] salt, DateTime? expiresOn)
        {
            Write(() =>
            {
                var row = Rows("Users").FirstOrDefault(u => Match(u, "User_Name", userName)) ?? throw new InvalidOperationException($"User {userName} does not exist.");
                row["Password_Bytes"] = passwordHash;
                row["Salt_Bytes"] = salt;
                row["PasswordExpires_Date"] = expiresOn;
            });
        }

        public static Outputs.RoleList Security_GetRoles(int? roleId) => Read(() => new Outputs.RoleList { Roles = Rows("Roles").Where(r => Match(r, "Role_Id", roleId)).As<Roles>() });

        public static IEnumerable<SecurityTasks> Security_GetTasks() => Read(() => Rows("Tasks").As<SecurityTasks>());

        public static int? Security_CreateOrUpdateRole(int? roleId, string roleName, string roleDescription, string taskIdsCsv)
        {
            return Write(() =>
            {
                var row = ById("Roles", "Role_Id", roleId);
                if (row == null)
                    Insert(null, "Roles", "Role_Id", row = new JObject());
                row["Role_Name"] = roleName;
                row["Role_Description"] = roleDescription;
                row["Task_Ids_Csv"] = taskIdsCsv;
                return (int?)row["Role_Id"];
            });
        }

        /// <summary>Adds the privilege unless the same one exists.</summary>
        public static void Security_AddPrivilege(int? privilegeId, int userDirectoryId, string principalName, string principalTypeCode, int? roleId, int? environmentId, int? applicationId, int? applicationGroupId, string privilegeTypeCode)
        {
            var row = new JObject
            {
                ["UserDirectory_Id"] = userDirectoryId,
                ["Principal_Name"] = principalName,
                ["PrincipalType_Code"] = principalTypeCode,
                ["Role_Id"] = roleId,
                ["Environment_Id"] = environmentId,
                ["Application_Id"] = applicationId,
                ["ApplicationGroup_Id"] = applicationGroupId,
                ["PrivilegeType_Code"] = privilegeTypeCode
            };
            Write(() =>
            {
                if (!Rows("Privileges").Any(p => row.Properties().All(c => string.Equals((string)p[c.Name], (string)c.Value, StringComparison.OrdinalIgnoreCase))))
                    Insert(null, "Privileges", "Privilege_Id", row);
            });
        }

        /// <summary>The database's clock: this machine's (reading it still proves the store answers).</summary>
        public static DateTime? BuildMaster_GetCurrentDateTime() => Read(() => (DateTime?)DateTime.UtcNow);

        /// <summary>Every setting row (Key_Name "Section.Key", Value_Text).</summary>
        public static List<ConfigurationValues> Configuration_GetValues() => Read(() => Rows("Configuration").As<ConfigurationValues>());

        /// <summary>Writes a setting row (a null value deletes it).</summary>
        public static void Configuration_SetValue(string keyName, string valueText)
        {
            Write(() =>
            {
                Delete(null, "Configuration", r => Match(r, "Key_Name", keyName));
                if (valueText != null)
                    Store.Table("Configuration").Add(new JObject { ["Key_Name"] = keyName, ["Value_Text"] = valueText });
            });
        }
        #endregion

        #region Infrastructure
        public static List<Applications_Extended> Applications_GetApplications() => Read(() => Rows("Applications").Select(a => ApplicationJ((int?)a["Application_Id"])).As<Applications_Extended>());

        public static Outputs.Infrastructure Infrastructure_GetInfrastructure()
        {
            return Read(() => new Outputs.Infrastructure
            {
                Servers = Rows("Servers").As<Servers>(),
                Environments = Rows("Environments").As<Environments_Extended>(),
                ServerRoles = Rows("ServerRoles").As<ServerRoles>(),
                ServerEnvironments = Rows("ServerEnvironments").As<ServerEnvironments>(),
                ServerRoleServers = Rows("ServerRoleServers").As<ServerRoleServers>()
            });
        }

        public static Outputs.EnvironmentDetail Environments_GetEnvironment(int? environmentId)
        {
            return Read(() =>
            {
                var servers = Rows("ServerEnvironments").Where(l => (int?)l["Environment_Id"] == environmentId).Select(l => (int?)l["Server_Id"]).ToHashSet();
                return new Outputs.EnvironmentDetail
                {
                    Environments_Extended = Rows("Environments").Where(e => (int?)e["Environment_Id"] == environmentId).As<Environments_Extended>(),
                    Servers = Rows("Servers").Where(s => servers.Contains((int?)s["Server_Id"])).As<Servers>()
                };
            });
        }

        /// <summary>The servers of a server pool, which is a server role (ServerRoleServers rows), active ones unless includeInactive.</summary>
        public static IEnumerable<Servers> Servers_GetServersInGroup(int serverGroupId, YNIndicator includeInactive)
        {
            return Read(() =>
            {
                var members = Rows("ServerRoleServers").Where(l => (int?)l["ServerRole_Id"] == serverGroupId).Select(l => (int?)l["Server_Id"]).ToHashSet();
                return Rows("Servers").Where(s => members.Contains((int?)s["Server_Id"]) && (includeInactive || YN(s, "Active_Indicator"))).As<Servers>();
            });
        }

        public static Tables.DatabaseConnections DatabaseConnections_GetConnection(int? databaseConnectionId)
        {
            return Read(() =>
            {
                var row = ById("DatabaseConnections", "DatabaseConnection_Id", databaseConnectionId);
                return row == null ? null : One<Tables.DatabaseConnections>(Join(row, Pick(ById("Environments", "Environment_Id", (int?)row["Environment_Id"]), "Environment_Name")));
            });
        }

        public static IEnumerable<DatabaseChangeScripts> DatabaseChangeScripts_GetChangeScripts(int? applicationId, string releaseNumber, bool includeInactive)
        {
            // In this stub, includeInactive is ignored, so inactive scripts are returned along
            // with active ones; the real call uses it to leave inactive scripts out.
            return Read(() => Rows("DatabaseChangeScripts")
                .Where(s => Match(s, "Application_Id", applicationId) && Match(s, "Release_Number", releaseNumber))
                .As<DatabaseChangeScripts>());
        }
        #endregion

        #region Executions (static)
        public static int? Executions_CreateManualExecution(string executionTypeName, string configurationXml)
        {
            return Write(() => CreateExecution(null, ExecutionMode.Manual, new JObject { ["ExecutionType_Name"] = executionTypeName, ["Execution_Configuration"] = configurationXml }));
        }

        /// <summary>Creates an active build of the release, numbered one above its highest build number, with the variables as its own; returns its id.</summary>
        public static int Builds_CreateBuild(int releaseId, IEnumerable<VariableValues> variables)
        {
            return Write(() =>
            {
                int number = Rows("Builds").Where(b => (int?)b["Release_Id"] == releaseId).Select(b => int.TryParse((string)b["Build_Number"], out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
                int buildId = Insert(null, "Builds", "Build_Id", new JObject { ["Release_Id"] = releaseId, ["Build_Number"] = number.ToString(CultureInfo.InvariantCulture), ["BuildStatus_Code"] = BuildStatus.Active, ["CreatedOn_Date"] = DateTime.UtcNow });
                foreach (var variable in variables)
                {
                    var row = JObject.FromObject(variable);
                    row["Build_Id"] = buildId;
                    Insert(null, "VariableValues", null, row);
                }
                return buildId;
            });
        }

        /// <summary>Records a pending promotion of the build to the stage and drops the build's scheduled promotion to it; returns the promotion id.</summary>
        public static int Builds_PromoteBuild(int buildId, string pipelineStageName)
        {
            return Write(() =>
            {
                Delete(null, "ScheduledPromotions", s => (int?)s["Build_Id"] == buildId && Match(s, "PipelineStage_Name", pipelineStageName ?? ""));
                return Insert(null, "BuildPromotions", "Promotion_Id", new JObject { ["Build_Id"] = buildId, ["PipelineStage_Name"] = pipelineStageName, ["PromotionStatus_Name"] = PromotionStatus.Pending, ["Promoted_Date"] = DateTime.UtcNow });
            });
        }

        /// <summary>Queues the pipeline stage deployment execution of a promotion; returns its id.</summary>
        public static int Executions_CreatePipelineStageExecution(DB.Context context, int promotionId)
        {
            return Write(() =>
            {
                var promotion = ById("BuildPromotions", "Promotion_Id", promotionId) ?? throw new InvalidOperationException($"Promotion {promotionId} does not exist.");
                return CreateExecution(context, ExecutionMode.PipelineStage, new JObject { ["Promotion_Id"] = promotionId, ["Build_Id"] = promotion["Build_Id"] });
            });
        }

        public static DatabaseChangeScriptExecutions_Extended DatabaseChangeScripts_GetExecution(int executionId) => Execution<DatabaseChangeScriptExecutions_Extended>(executionId, ExecutionMode.DatabaseChangeScript);

        public static ManualExecutions_Extended Executions_GetManualExecution(int executionId) => Execution<ManualExecutions_Extended>(executionId, ExecutionMode.Manual);

        public static PipelineStageTargetExecutions_Extended Builds_GetPipelineStageTargetExecution(int? executionId) => executionId == null ? null : Execution<PipelineStageTargetExecutions_Extended>(executionId.Value, ExecutionMode.Build);

        public static int? Executions_CreateLogScope(int executionId, byte[] scopeName, int? parentScopeSequence, DateTime startedOn) => CreateLogScope(null, executionId, scopeName, parentScopeSequence, startedOn);

        public static void Executions_AddLogEntry(int executionId, int scopeSequence, int level, byte[] message, DateTime loggedOn) => AddLogEntry(null, executionId, scopeSequence, level, message, loggedOn);

        public static void Executions_CompleteLogScope(int executionId, int? scopeSequence, DateTime endedOn)
        {
            Write(() =>
            {
                foreach (var scope in Rows("ExecutionLogScopes").Where(s => (int?)s["Execution_Id"] == executionId && (int?)s["Scope_Sequence"] == scopeSequence))
                    scope["End_Date"] = endedOn;
            });
        }

        public static void Executions_CompleteExecution(int executionId, string executionStatusCode) => CompleteExecution(null, executionId, executionStatusCode);

        private static int? CreateLogScope(DB.Context context, int executionId, byte[] scopeName, int? parentScopeSequence, DateTime startedOn)
        {
            return Write(() =>
            {
                int sequence = Rows("ExecutionLogScopes").Where(s => (int?)s["Execution_Id"] == executionId).Select(s => (int?)s["Scope_Sequence"] ?? 0).DefaultIfEmpty(0).Max() + 1;
                Insert(context, "ExecutionLogScopes", null, new JObject
                {
                    ["Execution_Id"] = executionId,
                    ["Scope_Sequence"] = sequence,
                    ["Parent_Scope_Sequence"] = parentScopeSequence,
                    ["Scope_Name"] = PrivobexText(scopeName),
                    ["Start_Date"] = startedOn
                });
                return (int?)sequence;
            });
        }

        private static void AddLogEntry(DB.Context context, int executionId, int scopeSequence, int level, byte[] message, DateTime loggedOn)
        {
            Write(() => Insert(context, "ExecutionLogEntries", "LogEntry_Id", new JObject
            {
                ["Execution_Id"] = executionId,
                ["Scope_Sequence"] = scopeSequence,
                ["LogEntry_Level"] = level,
                ["LogEntry_Text"] = PrivobexText(message),
                ["LogEntry_Date"] = loggedOn
            }));
        }

        private static string PrivobexText(byte[] bytes) => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);

        /// <summary>Completes the execution; with no status code, the status follows the worst level logged (Error, Warning or Normal).</summary>
        private static void CompleteExecution(DB.Context context, int executionId, string statusCode)
        {
            Write(() =>
            {
                var exec = ById("Executions", "Execution_Id", executionId) ?? throw new InvalidOperationException($"Execution {executionId} does not exist.");
                if (statusCode == null && exec["ExecutionStatus_Code"]?.Type is null or JTokenType.Null)
                {
                    int worst = Rows("ExecutionLogEntries").Where(e => (int?)e["Execution_Id"] == executionId).Select(e => (int?)e["LogEntry_Level"] ?? 0).DefaultIfEmpty(0).Max();
                    statusCode = worst >= (int)MessageLevel.Error ? ExecutionStatus.Error : worst >= (int)MessageLevel.Warning ? ExecutionStatus.Warning : ExecutionStatus.Normal;
                }

                if (statusCode != null)
                    Set(context, exec, "ExecutionStatus_Code", statusCode);
                Set(context, exec, "ExecutionRunState_Code", ExecutionRunState.Completed);
                Set(context, exec, "End_Date", DateTime.UtcNow);
            });
        }
        #endregion

        #region Issues
        public static IssueSources IssueSources_GetIssueSource(int issueSourceId) => Read(() => Rows("IssueSources").FirstOrDefault(s => (int?)s["IssueSource_Id"] == issueSourceId)?.ToObject<IssueSources>());

        /// <summary>
        /// Makes the stored issues of the source for the application and release equal to the given ones (matched by
        /// Issue_Key): new ones are added, known ones updated, and ones the source no longer reports deleted. Returns the
        /// counts added, updated and deleted.
        /// </summary>
        public static (int added, int updated, int deleted) Issues_SyncIssues(int issueSourceId, int applicationId, string releaseNumber, IEnumerable<Issues> issues)
        {
            var incoming = issues.ToList();
            return Write(() =>
            {
                bool mine(JObject r) => (int?)r["IssueSource_Id"] == issueSourceId && (int?)r["Application_Id"] == applicationId && string.Equals((string)r["Release_Number"], releaseNumber, StringComparison.OrdinalIgnoreCase);
                var existing = Rows("Issues").Where(mine).ToList();
                int added = 0, updated = 0;
                foreach (var issue in incoming)
                {
                    var row = JObject.FromObject(issue);
                    row.Remove("Issue_Id");
                    row["IssueSource_Id"] = issueSourceId;
                    row["Application_Id"] = applicationId;
                    row["Release_Number"] = releaseNumber;
                    row["Closed_Indicator"] = issue.Closed_Indicator.ToString();
                    row["LastSync_Date"] = DateTime.UtcNow;
                    var old = existing.FirstOrDefault(r => string.Equals((string)r["Issue_Key"], issue.Issue_Key, StringComparison.OrdinalIgnoreCase));
                    if (old == null)
                    {
                        Insert(null, "Issues", "Issue_Id", row);
                        added++;
                    }
                    else
                    {
                        foreach (var column in row.Properties())
                            Set(null, old, column.Name, column.Value);
                        updated++;
                    }
                }

                var keys = new HashSet<string>(incoming.Select(i => i.Issue_Key), StringComparer.OrdinalIgnoreCase);
                int deleted = Delete(null, "Issues", r => mine(r) && !keys.Contains((string)r["Issue_Key"]));
                return (added, updated, deleted);
            });
        }
        #endregion

        #region Events
        public static Outputs.EventOccurrence Events_GetEventOccurrence(int eventOccurrenceId)
        {
            return Read(() => new Outputs.EventOccurrence
            {
                EventOccurences_Extended = Rows("EventOccurences").Where(o => (int?)o["EventOccurence_Id"] == eventOccurrenceId).Select(o => Join(o, ApplicationJ((int?)o["Application_Id"]))).As<EventOccurences_Extended>(),
                EventOccurenceDetails = Rows("EventOccurenceDetails").Where(d => (int?)d["EventOccurence_Id"] == eventOccurrenceId).Select(d => new EventOccurenceDetails
                {
                    EventOccurence_Id = eventOccurrenceId,
                    Detail_Name = (string)d["Detail_Name"],
                    // Whole numbers are ints (ids), everything else text.
                    Detail_Value = d["Detail_Value"]?.Type == JTokenType.Integer ? (object)(int)d["Detail_Value"] : (string)d["Detail_Value"]
                }).ToList()
            });
        }
        #endregion
    }
}
