// Stand-in for the outside pipeline model (Privobex.BuildMaster.Pipelines): pipelines read from JSON files in the raft folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>How a stage target sets the server context around its plan.</summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DefaultTargetServerContext
    {
        None,
        Role,
        Pool,
        Selected,
        Environment
    }

    public sealed class PipelineStageTarget
    {
        public string EnvironmentName { get; set; }
        public string PlanName { get; set; }
        public DefaultTargetServerContext DefaultServerContext { get; set; }
        public List<string> ServerRoleNames { get; set; } = new List<string>();
        public List<string> ServerNames { get; set; } = new List<string>();
    }

    public sealed class PipelineGate
    {
        public List<string> UserApprovals { get; set; } = new List<string>();
        public List<string> GroupApprovals { get; set; } = new List<string>();
        /// <summary>Each automatic approval is a promotion requirement in persisted-object XML.</summary>
        [JsonProperty("AutomaticApprovals")]
        public List<string> AutomaticApprovalsXml { get; set; } = new List<string>();
        [JsonIgnore]
        public IEnumerable<PromotionRequirement> AutomaticApprovals => this.AutomaticApprovalsXml.Select(x => (PromotionRequirement)Persistence.DeserializeFromPersistedObjectXml(x)).ToList();
    }

    public sealed class PipelineStage
    {
        public string Name { get; set; }
        public bool AutoPromote { get; set; }
        public List<PipelineStageTarget> Targets { get; set; } = new List<PipelineStageTarget>();
        public PipelineGate Gate { get; set; } = new PipelineGate();
    }

    public sealed class PipelinePostDeploymentOptions
    {
        public bool DeployRelease { get; set; }
        public bool CancelReleases { get; set; }
        public bool CreateRelease { get; set; }
    }

    public sealed class PipelineLoadResult
    {
        internal PipelineLoadResult(Pipeline pipeline, string error)
        {
            this.Pipeline = pipeline;
            this.Error = error;
        }

        /// <summary>Null when the pipeline is not in the raft or its file is not a valid pipeline.</summary>
        public Pipeline Pipeline { get; }
        public string Error { get; }
    }

    /// <summary>
    /// A pipeline file: <c>{"Name": "...", "Stages": [{"Name": "...", "AutoPromote": false, "Targets": [{"EnvironmentName",
    /// "PlanName", "DefaultServerContext": "None|Role|Pool|Selected|Environment", "ServerRoleNames": [], "ServerNames": []}],
    /// "Gate": {"UserApprovals": [], "GroupApprovals": [], "AutomaticApprovals": ["persisted XML"]}}],
    /// "PostDeploymentOptions": {"DeployRelease", "CancelReleases", "CreateRelease"}}</c>.
    /// </summary>
    public sealed class Pipeline
    {
        public string Name { get; set; }
        public List<PipelineStage> Stages { get; set; } = new List<PipelineStage>();
        public PipelinePostDeploymentOptions PostDeploymentOptions { get; set; } = new PipelinePostDeploymentOptions();

        public PipelineStage TryGetStage(string name) => this.Stages.TryGetStage(name);

        public PipelineStage TryGetNextStage(PipelineStage stage)
        {
            int index = this.Stages.IndexOf(stage);
            return index >= 0 && index + 1 < this.Stages.Count ? this.Stages[index + 1] : null;
        }

        public static async Task<PipelineLoadResult> LoadFromRaftAsync(RaftItemId id)
        {
            if (id == null)
                throw new ArgumentNullException(nameof(id));

            using (var source = new RaftItemSource(true))
            {
                var result = await source.GetItemAsync(id.Type, id.ApplicationId, id.Name).ConfigureAwait(false);
                if (!result.Exists)
                    return new PipelineLoadResult(null, result.Error);
                return Load(result.Item);
            }
        }

        internal static PipelineLoadResult Load(RaftItem item)
        {
            try
            {
                using (var reader = new StreamReader(item.OpenRead()))
                {
                    var pipeline = JsonConvert.DeserializeObject<Pipeline>(reader.ReadToEnd());
                    if (pipeline == null)
                        return new PipelineLoadResult(null, $"Pipeline file {item.FilePath} is empty.");
                    pipeline.Name = pipeline.Name ?? item.Name;
                    pipeline.Stages = pipeline.Stages ?? new List<PipelineStage>();
                    pipeline.PostDeploymentOptions = pipeline.PostDeploymentOptions ?? new PipelinePostDeploymentOptions();
                    return new PipelineLoadResult(pipeline, null);
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                return new PipelineLoadResult(null, $"Pipeline file {item.FilePath} is not valid: {ex.Message}");
            }
        }
    }

    public static class PipelineStageExtensions
    {
        /// <summary>The first stage of that name (ignoring case), or null.</summary>
        public static PipelineStage TryGetStage(this IEnumerable<PipelineStage> stages, string name)
        {
            return stages.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Pipelines loaded from the raft, kept until their file changes.</summary>
    public static class PipelineCache
    {
        private static readonly ConcurrentDictionary<RaftItemId, Tuple<string, DateTime, PipelineLoadResult>> cache = new ConcurrentDictionary<RaftItemId, Tuple<string, DateTime, PipelineLoadResult>>();

        public static PipelineLoadResult GetPipeline(RaftItemId id)
        {
            var lookup = new RaftItemSource(true).GetItemAsync(id.Type, id.ApplicationId, id.Name).GetAwaiter().GetResult();
            if (!lookup.Exists)
            {
                cache.TryRemove(id, out _);
                return new PipelineLoadResult(null, lookup.Error);
            }

            var written = lookup.Item.LastWriteTimeUtc;
            if (cache.TryGetValue(id, out var cached) && cached.Item1 == lookup.Item.FilePath && cached.Item2 == written)
                return cached.Item3;

            var result = Pipeline.Load(lookup.Item);
            if (result.Pipeline != null)
                cache[id] = Tuple.Create(lookup.Item.FilePath, written, result);
            return result;
        }
    }
}
