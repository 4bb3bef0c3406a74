// Stand-in for the outside configuration library (Privobex.Configuration): a settings section read and written through a config source.
using System;
using System.Configuration;
using System.Globalization;
using Privobex.Configuration.Sources;

namespace Privobex.Configuration
{
    /// <summary>
    /// A named settings section. Values are read and written through <see cref="GetConfigSource"/>, asked once on first use;
    /// by default that is the App.config appSettings source (keys "Section.Key", read-only).
    /// </summary>
    public abstract class Config
    {
        private readonly Lazy<IConfigSource> source;

        protected Config(string sectionName)
        {
            this.SectionName = sectionName ?? throw new ArgumentNullException(nameof(sectionName));
            this.source = new Lazy<IConfigSource>(this.GetConfigSource);
        }

        public string SectionName { get; }

        protected virtual IConfigSource GetConfigSource() => new AppSettingsConfigSource();

        /// <summary>The stored text of the key, or null when none is stored.</summary>
        protected string ReadString(string key) => this.source.Value.ReadValue(this.SectionName, key);

        /// <summary>The stored integer (invariant culture), or null when nothing or no integer is stored.</summary>
        protected int? ReadInt32(string key) => int.TryParse(this.ReadString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : (int?)null;

        /// <summary>The stored "true"/"false" (any case), or null when nothing else is stored.</summary>
        protected bool? ReadBoolean(string key) => bool.TryParse(this.ReadString(key)?.Trim(), out bool value) ? value : (bool?)null;

        /// <summary>Stores the value as invariant text (null stores null).</summary>
        protected void WriteValue(string key, object value) => this.source.Value.WriteValue(this.SectionName, key, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
    }
}

namespace Privobex.Configuration.Sources
{
    /// <summary>
    /// Reads the App.config appSettings key "Section.Key". The file is not written: writing throws <see cref="NotSupportedException"/>.
    /// </summary>
    public sealed class AppSettingsConfigSource : IConfigSource
    {
        public string ReadValue(string section, string key) => ConfigurationManager.AppSettings[section + "." + key];

        public void WriteValue(string section, string key, string value) => throw new NotSupportedException("App.config settings are read-only; set " + section + "." + key + " in the application's App.config.");
    }
}
