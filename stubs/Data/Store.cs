// Stand-in for the outside database (Privobex.BuildMaster.Data, Privobex.Data): the SQL server becomes table rows held in memory, loaded from and saved to one JSON file.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Configuration;

namespace Privobex.BuildMaster.Data
{
    /// <summary>
    /// The database: a JSON object whose properties are tables, each an array of rows (objects whose properties are the
    /// columns). The file is the one App.config's connection string names; when it does not exist yet, the seed file
    /// beside the executable is loaded and saved to it. Every write is saved at once, or at commit inside a transaction.
    /// </summary>
    public sealed class DataStore
    {
        public const string SeedFileName = "BuildMaster.seed.json";
        private static readonly object currentLock = new object();
        private static DataStore current;
        private readonly object sync = new object();
        private JObject root;
        private DateTime loadedWriteTime;
        private int openTransactions;

        private DataStore(string path)
        {
            this.FilePath = path;
        }

        public string FilePath { get; }

        /// <summary>The store named by App.config (CoreConfig.DbConnectionString).</summary>
        public static DataStore Current
        {
            get
            {
                lock (currentLock)
                    return current ??= new DataStore(ResolvePath(CoreConfig.DbConnectionString));
            }
        }

        /// <summary>Points the store at another data file (tests seed a temporary one); settings cached from the old one are dropped.</summary>
        public static DataStore Open(string path)
        {
            lock (currentLock)
                current = new DataStore(ResolvePath(path));
            BuildMasterConfig.InvalidateCache();
            return current;
        }

        internal static string ResolvePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw Unreachable("No database file is configured (appSettings key Core.DbConnectionString).");
            // Accept a connection-string form such as "Data Source=file.json".
            var parts = path.Split(';').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2 && p[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase)).ToList();
            if (parts.Count > 0)
                path = parts[0][1].Trim();
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }

        /// <summary>Runs a read or write over the tables under the store's lock, loading the file first when needed.</summary>
        internal T Run<T>(Func<T> action)
        {
            lock (this.sync)
            {
                this.EnsureLoaded();
                return action();
            }
        }

        /// <summary>The live rows of a table (created empty when the file has none).</summary>
        internal JArray Table(string name)
        {
            if (this.root[name] is not JArray rows)
                this.root[name] = rows = new JArray();
            return rows;
        }

        internal void BeginTransaction() => this.openTransactions++;

        internal void EndTransaction()
        {
            if (this.openTransactions > 0)
                this.openTransactions--;
            this.Saved();
        }

        /// <summary>Saves after a write, unless a transaction is open; its commit or rollback saves.</summary>
        internal void Saved()
        {
            if (this.openTransactions > 0)
                return;
            try
            {
                File.WriteAllText(this.FilePath, this.root.ToString(Formatting.Indented));
                this.loadedWriteTime = File.GetLastWriteTimeUtc(this.FilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw Unreachable($"Cannot write the database file {this.FilePath}: {ex.Message}");
            }
        }

        private void EnsureLoaded()
        {
            // Another process (a console action, or a user editing the file) may have written it since.
            if (this.root != null && (this.openTransactions > 0 || File.GetLastWriteTimeUtc(this.FilePath) == this.loadedWriteTime))
                return;

            var folder = Path.GetDirectoryName(this.FilePath);
            if (!Directory.Exists(folder))
                throw Unreachable($"Cannot open the database file {this.FilePath}: the folder {folder} does not exist.");

            if (!File.Exists(this.FilePath))
            {
                var seed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SeedFileName);
                this.root = File.Exists(seed) ? Parse(seed) : new JObject();
                this.Saved();
                return;
            }

            this.root = Parse(this.FilePath);
            this.loadedWriteTime = File.GetLastWriteTimeUtc(this.FilePath);
        }

        private static JObject Parse(string path)
        {
            try
            {
                return JObject.Parse(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                throw Unreachable($"Cannot read the database file {path}: {ex.Message}");
            }
        }

        /// <summary>
        /// The "database unreachable" error. SqlException has no public constructor, so an uninitialized instance gets
        /// its message set through Exception's private field (the same field name on .NET Framework and Mono).
        /// </summary>
        internal static SqlException Unreachable(string message)
        {
            var ex = (SqlException)FormatterServices.GetUninitializedObject(typeof(SqlException));
            typeof(Exception).GetField("_message", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(ex, message);
            typeof(Exception).GetField("_HResult", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(ex, unchecked((int)0x80131904));
            return ex;
        }
    }
}

namespace Privobex.Data
{
    /// <summary>A Y/N indicator column: converts to bool, from bool explicitly, and compares with "Y" or "N".</summary>
    [JsonConverter(typeof(YNIndicatorConverter))]
    public readonly struct YNIndicator : IEquatable<YNIndicator>
    {
        public static readonly YNIndicator No = new YNIndicator(false);

        private readonly bool value;

        private YNIndicator(bool value) => this.value = value;

        public static implicit operator bool(YNIndicator indicator) => indicator.value;
        public static explicit operator YNIndicator(bool value) => new YNIndicator(value);
        public static bool operator ==(YNIndicator indicator, string code) => string.Equals(indicator.ToString(), code, StringComparison.OrdinalIgnoreCase);
        public static bool operator !=(YNIndicator indicator, string code) => !(indicator == code);

        public static YNIndicator Parse(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return No;
            if (token.Type == JTokenType.Boolean)
                return new YNIndicator((bool)token);
            var text = ((string)token)?.Trim();
            return new YNIndicator(string.Equals(text, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase));
        }

        public bool Equals(YNIndicator other) => this.value == other.value;
        public override bool Equals(object obj) => obj is YNIndicator other && this.Equals(other);
        public override int GetHashCode() => this.value.GetHashCode();
        public override string ToString() => this.value ? "Y" : "N";

        private sealed class YNIndicatorConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(YNIndicator) || objectType == typeof(YNIndicator?);
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                if (token.Type == JTokenType.Null && objectType == typeof(YNIndicator?))
                    return null;
                return Parse(token);
            }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
        }
    }

    /// <summary>A stored-procedure wrapper's settable command timeout (seconds).</summary>
    public abstract class WrappedStoredProcedure<TFactory>
    {
        public int Timeout { get; set; }
    }

    public sealed class StandardDataFactory
    {
    }
}
