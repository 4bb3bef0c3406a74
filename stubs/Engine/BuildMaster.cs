// Stand-in for the outside application core (Privobex.BuildMaster root, .Variables, .Artifacts, .RetentionPolicies, .Files): variables, release API, servers and artifacts over the store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster
{
    public sealed class ReleaseDeployable
    {
        public ReleaseDeployable(int deployableId, int? referencedApplicationId, string referencedReleaseNumber)
        {
            this.DeployableId = deployableId;
            this.ReferencedApplicationId = referencedApplicationId;
            this.ReferencedReleaseNumber = referencedReleaseNumber;
        }

        public int DeployableId { get; }
        public int? ReferencedApplicationId { get; }
        public string ReferencedReleaseNumber { get; }
    }

    public sealed class SdkServer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
    }

    public static class SDK
    {
        public static IEnumerable<SdkServer> GetServersInEnvironment(int? environmentId)
        {
            return DB.Environments_GetEnvironment(environmentId).Servers.Select(s => new SdkServer { Id = s.Server_Id, Name = s.Server_Name, Active = s.Active_Indicator }).ToList();
        }
    }

    public static class API
    {
        public static class Builds
        {
            /// <summary>Runs the callbacks registered for the execution; nothing registers any.</summary>
            public static void RaiseExecutionCompletedCallbacks(int executionId)
            {
            }
        }

        public static class Releases
        {
            /// <summary>The release number with its last numeric part increased by one (1.2.9 gives 1.2.10).</summary>
            public static string GetNextReleaseNumber(string releaseNumber, string releaseNumberSchemeName)
            {
                var match = Regex.Match(releaseNumber ?? string.Empty, @"(\d+)(?!.*\d)");
                if (!match.Success)
                    throw new ArgumentException($"Release number \"{releaseNumber}\" has no numeric part to increase.");
                var next = (long.Parse(match.Value, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
                return releaseNumber.Substring(0, match.Index) + next + releaseNumber.Substring(match.Index + match.Length);
            }

            /// <summary>Creates the release from a template: the template's pipeline, and the variables as release variables.</summary>
            public static int CreateReleaseFromTemplate(int applicationId, string releaseTemplateName, string releaseNumber, string releaseName, string pipelineName, Dictionary<string, string> variables, DB.Context db)
            {
                int releaseId = CreateRelease(applicationId, pipelineName, releaseNumber, releaseName, releaseTemplateName, db);
                DB.Write(() =>
                {
                    foreach (var variable in variables ?? new Dictionary<string, string>())
                    {
                        DB.Insert(db, "VariableValues", null, new JObject
                        {
                            ["Release_Id"] = releaseId,
                            ["Variable_Name"] = variable.Key,
                            ["ValueType_Code"] = VariableValueType.Scalar,
                            ["Variable_Value"] = PrivobexLib.UTF8Encoding.GetBytes(variable.Value ?? string.Empty)
                        });
                    }
                    return 0;
                });
                return releaseId;
            }

            /// <summary>Creates an active release on the pipeline with the deployables.</summary>
            public static int CreateRelease(int applicationId, string pipelineName, string releaseNumber, string releaseName, string releaseTemplateName, IEnumerable<ReleaseDeployable> deployables, string notes, string createdBy, DB.Context db)
            {
                int releaseId = CreateRelease(applicationId, pipelineName, releaseNumber, releaseName, releaseTemplateName, db);
                DB.Write(() =>
                {
                    foreach (var deployable in deployables ?? Enumerable.Empty<ReleaseDeployable>())
                    {
                        DB.Insert(db, "ReleaseDeployables", null, new JObject
                        {
                            ["Release_Id"] = releaseId,
                            ["Deployable_Id"] = deployable.DeployableId,
                            ["Referenced_Application_Id"] = deployable.ReferencedApplicationId,
                            ["Referenced_Release_Number"] = deployable.ReferencedReleaseNumber
                        });
                    }
                    return 0;
                });
                return releaseId;
            }

            private static int CreateRelease(int applicationId, string pipelineName, string releaseNumber, string releaseName, string releaseTemplateName, DB.Context db)
            {
                return DB.Write(() =>
                {
                    var sequence = DB.Rows("Releases").Where(r => (int?)r["Application_Id"] == applicationId).Select(r => (long?)r["Release_Sequence"] ?? 0).DefaultIfEmpty(0).Max() + 1;
                    return DB.Insert(db, "Releases", "Release_Id", new JObject
                    {
                        ["Application_Id"] = applicationId,
                        ["Release_Number"] = releaseNumber,
                        ["Release_Name"] = releaseName ?? releaseNumber,
                        ["Release_Sequence"] = sequence,
                        ["ReleaseStatus_Code"] = ReleaseStatus.Active,
                        ["Pipeline_Name"] = pipelineName,
                        ["ReleaseTemplate_Name"] = releaseTemplateName,
                        ["CreatedOn_Date"] = DateTime.UtcNow
                    });
                });
            }
        }
    }
}

namespace Privobex.BuildMaster.Variables
{
    public enum BuildMasterVariableScope
    {
        Execution,
        BuildTrigger
    }

    /// <summary>A variable of an execution; its stored value is the literal form of a scalar, vector or map.</summary>
    public sealed class BuildMasterVariable : IRuntimeVariable
    {
        public BuildMasterVariable(VariableValues row)
        {
            var type = row.ValueType_Code == VariableValueType.Vector ? RuntimeValueType.Vector : row.ValueType_Code == VariableValueType.Map ? RuntimeValueType.Map : RuntimeValueType.Scalar;
            var text = PrivobexLib.UTF8Encoding.GetString(row.Variable_Value ?? new byte[0]);
            this.Name = new RuntimeVariableName(row.Variable_Name, type);
            this.Value = ParseLiteral(text, type);
            this.Scope = BuildMasterVariableScope.Execution;
        }
        public BuildMasterVariable(RuntimeVariableName name, RuntimeValue value, BuildMasterVariableScope scope, bool sensitive)
        {
            this.Name = name;
            this.Value = value;
            this.Scope = scope;
            this.Sensitive = sensitive;
        }

        public RuntimeVariableName Name { get; }
        public RuntimeValue Value { get; }
        public BuildMasterVariableScope Scope { get; }
        public bool Sensitive { get; }
        public RuntimeValue GetValue() => this.Value;

        /// <summary>
        /// Looks the name up in the given variables (deployment variables first), then, with the build scope, among the
        /// stored variables of the context's build and then of its release, then among the context's values when
        /// asked: ExecutionId, ApplicationId, ApplicationGroupId, EnvironmentId, ServerId, PromotionId and, with the
        /// build scope, ReleaseId, ReleaseNumber, BuildId, BuildNumber and PipelineStageName. Null when not found.
        /// </summary>
        public static IRuntimeVariable GetCascadedVariable(string name, IBuildMasterContext context, IEnumerable<BuildMasterVariable> additionalVariables, IEnumerable<BuildMasterVariable> deploymentVariables, bool includeContextValues, bool includeBuildScope)
        {
            var found = (deploymentVariables ?? Enumerable.Empty<BuildMasterVariable>())
                .Concat(additionalVariables ?? Enumerable.Empty<BuildMasterVariable>())
                .FirstOrDefault(v => string.Equals(v.Name.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found == null && includeBuildScope && context != null)
            {
                // The build's rows before the release's: the nearest scope wins.
                found = DB.Read(() => DB.Rows("VariableValues")
                    .Where(v => (context.BuildId != null && (int?)v["Build_Id"] == context.BuildId) || (context.ReleaseId != null && (int?)v["Release_Id"] == context.ReleaseId))
                    .OrderBy(v => (int?)v["Build_Id"] == null)
                    .As<VariableValues>())
                    .Where(v => string.Equals(v.Variable_Name, name, StringComparison.OrdinalIgnoreCase))
                    .Select(v => new BuildMasterVariable(v))
                    .FirstOrDefault();
            }
            if (found != null || !includeContextValues || context == null)
                return found;

            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["ExecutionId"] = context.ExecutionId,
                ["ApplicationId"] = context.ApplicationId,
                ["ApplicationGroupId"] = context.ApplicationGroupId,
                ["EnvironmentId"] = context.EnvironmentId,
                ["ServerId"] = context.ServerId,
                ["PromotionId"] = context.PromotionId
            };
            if (includeBuildScope)
            {
                values["ReleaseId"] = context.ReleaseId;
                values["ReleaseNumber"] = context.ReleaseNumber;
                values["BuildId"] = context.BuildId;
                values["BuildNumber"] = context.BuildNumber;
                values["PipelineStageName"] = context.PipelineStageName;
            }

            if (!values.TryGetValue(name, out var value) || value == null)
                return null;
            return new BuildMasterVariable(new RuntimeVariableName(name, RuntimeValueType.Scalar), Convert.ToString(value, CultureInfo.InvariantCulture), BuildMasterVariableScope.Execution, false);
        }

        private static RuntimeValue ParseLiteral(string text, RuntimeValueType type)
        {
            try
            {
                var value = ProcessedString.Parse(text).EvaluateValueAsync(NoVariables.Instance).AsTask().GetAwaiter().GetResult();
                if (value.ValueType == type)
                    return value;
            }
            catch (VariableEvaluationException)
            {
            }
            // Text that references variables, or is not a literal of the stored type, is kept as written.
            return new RuntimeValue(text);
        }

        private sealed class NoVariables : IVariableEvaluationContext
        {
            public static readonly NoVariables Instance = new NoVariables();
            public ValueTask<RuntimeValue> TryGetVariableValueAsync(RuntimeVariableName name) => new ValueTask<RuntimeValue>((RuntimeValue)null);
        }
    }
}

namespace Privobex.BuildMaster.Artifacts
{
    public sealed class Artifact
    {
        public Artifact(Artifacts_Extended row)
        {
            this.BuildId = row.Build_Id;
            this.Name = row.Artifact_Name;
            this.RelativePath = row.Artifact_Path ?? Path.Combine("A" + row.Application_Id, "R" + row.Release_Id, "B" + row.Build_Id, row.Artifact_Name + ".zip");
        }

        public int BuildId { get; }
        public string Name { get; }
        public string RelativePath { get; }
        /// <summary>The artifact's file under the configured artifacts base path.</summary>
        public string FullPath => Path.Combine(BuildMasterConfig.Artifacts.BasePath ?? string.Empty, this.RelativePath);
    }
}

namespace Privobex.BuildMaster.RetentionPolicies
{
    public static class RetentionPolicyExtensions
    {
        /// <summary>The policy's name, or its type and id when it has none.</summary>
        public static string GetFriendlyName(this RetentionPolicies_Extended policy) => policy.RetentionPolicy_Name ?? $"{policy.PurgeType_Code} retention policy {policy.RetentionPolicy_Id}";
    }
}

namespace Privobex.BuildMaster.Files
{
    /// <summary>The folder on this machine that holds the raft: <c>&lt;CoreConfig.BaseWorkingDirectory&gt;/raft</c>.</summary>
    public static class RaftFolder
    {
        public static string RootPath => Path.Combine(CoreConfig.BaseWorkingDirectory, "raft");

        /// <summary><c>&lt;root&gt;/&lt;type&gt;/&lt;application id or "global"&gt;/&lt;name&gt;</c>.</summary>
        public static string GetItemPath(string typeName, int? applicationId, string name) => Path.Combine(RootPath, typeName, applicationId?.ToString(CultureInfo.InvariantCulture) ?? "global", name);
    }
}
