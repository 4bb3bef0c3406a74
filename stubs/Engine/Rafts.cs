// Stand-in for the outside raft repositories (Privobex.BuildMaster.Rafts, Privobex.Extensibility.RaftRepositories): plans, modules and pipelines as files in a folder on this machine.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Files;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Extensibility.RaftRepositories
{
    public enum RaftItemType
    {
        OrchestrationPlan,
        Module,
        Pipeline
    }
}

namespace Privobex.BuildMaster
{
    /// <summary>An application id that may be absent (the global scope).</summary>
    public readonly struct ApplicationId : IEquatable<ApplicationId>
    {
        private readonly int? value;

        public ApplicationId(int? value) => this.value = value;

        public static implicit operator ApplicationId(int? value) => new ApplicationId(value);
        public static explicit operator int?(ApplicationId id) => id.value;

        public bool Equals(ApplicationId other) => this.value == other.value;
        public override bool Equals(object obj) => obj is ApplicationId other && this.Equals(other);
        public override int GetHashCode() => this.value.GetHashCode();
        public override string ToString() => this.value?.ToString() ?? "global";
    }
}

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>Identifies a raft item by type, application (null for global) and name.</summary>
    public sealed class RaftItemId : IEquatable<RaftItemId>
    {
        private RaftItemId(RaftItemType type, int? applicationId, string name)
        {
            this.Type = type;
            this.ApplicationId = applicationId;
            this.Name = name;
        }

        public RaftItemType Type { get; }
        public int? ApplicationId { get; }
        public string Name { get; }

        /// <summary>Null when the name is blank or cannot be a file name.</summary>
        public static RaftItemId TryParse(RaftItemType type, ApplicationId applicationId, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                return null;
            return new RaftItemId(type, (int?)applicationId, name.Trim());
        }

        public static RaftItemId Parse(RaftItemType type, ApplicationId applicationId, string name)
        {
            return TryParse(type, applicationId, name) ?? throw new ArgumentException($"\"{name}\" is not a valid raft item name.", nameof(name));
        }

        public bool Equals(RaftItemId other) => other != null && this.Type == other.Type && this.ApplicationId == other.ApplicationId && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as RaftItemId);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name) ^ ((int)this.Type << 24) ^ (this.ApplicationId ?? -1);
        public override string ToString() => $"{(this.ApplicationId?.ToString() ?? "global")}::{this.Type}::{this.Name}";
    }

    public sealed class RaftItem
    {
        internal RaftItem(RaftItemId id, string path)
        {
            this.Id = id;
            this.FilePath = path;
        }

        public RaftItemId Id { get; }
        public string Name => this.Id.Name;
        public string FilePath { get; }
        public DateTime LastWriteTimeUtc => File.GetLastWriteTimeUtc(this.FilePath);
        public Stream OpenRead() => new FileStream(this.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    public sealed class RaftItemLookupResult
    {
        internal RaftItemLookupResult(string name, RaftItem item, string error)
        {
            this.Name = name;
            this.Item = item;
            this.Error = error;
        }

        public bool Exists => this.Item != null;
        public string Name { get; }
        public RaftItem Item { get; }
        public string Error { get; }
    }

    /// <summary>
    /// The raft folder: <c>&lt;CoreConfig.BaseWorkingDirectory&gt;/raft/&lt;type&gt;/&lt;application id or "global"&gt;/&lt;name&gt;</c>,
    /// where type is OrchestrationPlan, Module or Pipeline. The file is the item name as is, or with ".otter"
    /// (plans, modules) or ".json" (pipelines) added.
    /// </summary>
    public sealed class RaftItemSource : IDisposable
    {
        /// <param name="includeGlobal">Always true: an item missing from the application's folder is looked up in the global one.</param>
        public RaftItemSource(bool includeGlobal)
        {
        }

        public Task<RaftItemLookupResult> GetItemAsync(RaftItemType type, int? applicationId, string name)
        {
            var id = RaftItemId.TryParse(type, applicationId, name);
            if (id == null)
                return Task.FromResult(new RaftItemLookupResult(name, null, $"\"{name}\" is not a valid raft item name."));

            var scopes = applicationId == null ? new[] { applicationId } : new[] { applicationId, null };
            var extension = type == RaftItemType.Pipeline ? ".json" : ".otter";
            var path = scopes
                .Select(s => RaftFolder.GetItemPath(type.ToString(), s, id.Name))
                .SelectMany(p => new[] { p, p + extension })
                .FirstOrDefault(File.Exists);

            if (path == null)
                return Task.FromResult(new RaftItemLookupResult(id.Name, null, $"No file {RaftFolder.GetItemPath(type.ToString(), applicationId, id.Name)}[{extension}]."));
            return Task.FromResult(new RaftItemLookupResult(id.Name, new RaftItem(id, path), null));
        }

        public void Dispose()
        {
        }
    }

    public static class RaftItems
    {
        public static Task<RaftItemLookupResult> GetItemAsync(RaftItemType type, ApplicationId applicationId, string name, RaftItemSource source)
        {
            return (source ?? new RaftItemSource(true)).GetItemAsync(type, (int?)applicationId, name);
        }
    }
}
