// Stand-in for the outside secure-resource and credential SDK (Privobex.Extensibility.SecureResources/Credentials, Privobex.Extensions.*): named resources and credentials stored as persisted XML.
using System;
using System.Linq;
using System.Reflection;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensibility.Credentials
{
    /// <summary>
    /// Where named resources and credentials are kept: rows of the data store's SecureResources table
    /// (SecureResource_Name, SecureResource_Configuration) and SecureCredentials table (Credential_Name,
    /// Credential_Configuration), each configuration the persisted XML of a concrete resource or credentials type.
    /// </summary>
    internal static class SecureStore
    {
        public static string GetResourceConfiguration(string name) => Find("SecureResources", "SecureResource_Name", "SecureResource_Configuration", name);

        public static string GetCredentialsConfiguration(string name) => Find("SecureCredentials", "Credential_Name", "Credential_Configuration", name);

        private static string Find(string table, string nameColumn, string configurationColumn, string name)
        {
            return DB.Read(() => DB.Rows(table).Where(r => string.Equals((string)r[nameColumn], name, StringComparison.OrdinalIgnoreCase)).Select(r => (string)r[configurationColumn]).FirstOrDefault());
        }
    }

    public sealed class CredentialResolutionContext
    {
        /// <summary>Resolution outside any application or environment.</summary>
        public static readonly CredentialResolutionContext None = new CredentialResolutionContext();
    }

    /// <summary>Credentials stored under a name (persisted XML of a concrete subclass).</summary>
    public abstract class SecureCredentials
    {
        /// <summary>The credentials stored under the name, or null when there are none.</summary>
        public static SecureCredentials TryCreate(string name, CredentialResolutionContext context)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            return SecureStore.GetCredentialsConfiguration(name).DeserializeFromPersistedObjectXml() as SecureCredentials;
        }
    }

    /// <summary>An object whose credential properties are filled from named credentials.</summary>
    public interface IHasCredentials
    {
        string CredentialName { get; }
    }

    public static class ResourceCredentialsExtensions
    {
        /// <summary>
        /// Copies each persistent property of the credentials named by <see cref="IHasCredentials.CredentialName"/> into the
        /// writable property of the same name and type on the object, where that property is still empty.
        /// </summary>
        public static void SetValues(this IHasCredentials target)
        {
            var credentials = SecureCredentials.TryCreate(target.CredentialName, CredentialResolutionContext.None);
            if (credentials == null)
            {
                if (!string.IsNullOrWhiteSpace(target.CredentialName))
                    throw new InvalidOperationException($"Credentials {target.CredentialName} were not found.");
                return;
            }

            foreach (var source in credentials.GetType().GetPersistentProperties(false))
            {
                var destination = target.GetType().GetProperty(source.Name, BindingFlags.Public | BindingFlags.Instance);
                if (destination == null || !destination.CanWrite || destination.PropertyType != source.PropertyType)
                    continue;

                var current = destination.GetValue(target);
                if (current == null || (current is string s && s.Length == 0))
                    destination.SetValue(target, source.GetValue(credentials));
            }
        }
    }
}

namespace Privobex.Extensibility.SecureResources
{
    public sealed class ResourceResolutionContext
    {
        /// <summary>Resolution outside any application or environment.</summary>
        public static readonly ResourceResolutionContext None = new ResourceResolutionContext();
    }

    /// <summary>A resource stored under a name (persisted XML of a concrete subclass), naming the credentials it uses.</summary>
    public abstract class SecureResource
    {
        [Persistent]
        public string CredentialName { get; set; }

        /// <summary>The resource stored under the name, or null when there is none.</summary>
        public static SecureResource TryCreate(string name, ResourceResolutionContext context)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            return SecureStore.GetResourceConfiguration(name).DeserializeFromPersistedObjectXml() as SecureResource;
        }

        public SecureCredentials GetCredentials(CredentialResolutionContext context) => SecureCredentials.TryCreate(this.CredentialName, context);
    }
}

namespace Privobex.Extensions.Credentials
{
    /// <summary>An API key or token.</summary>
    public sealed class TokenCredentials : SecureCredentials
    {
        [Persistent(Encrypted = true)]
        public SecureString Token { get; set; }
    }
}

namespace Privobex.Extensions.SecureResources
{
    using Privobex.Extensibility.SecureResources;

    /// <summary>Another instance of this product, reached at <see cref="ServerUrl"/>.</summary>
    public sealed class BuildMasterSecureResource : SecureResource
    {
        [Persistent]
        public string ServerUrl { get; set; }
    }

    /// <summary>An instance of the configuration-automation product, reached at <see cref="ServerUrl"/>.</summary>
    public sealed class OtterSecureResource : SecureResource
    {
        [Persistent]
        public string ServerUrl { get; set; }
    }

    /// <summary>Any other resource: a URL and the credentials to use with it.</summary>
    public sealed class GenericSecureResource : SecureResource
    {
        [Persistent]
        public string Url { get; set; }
    }
}
