/*
 * Periodically fetches the full infrastructure list from a remote server named by a stored
 * credential and compares it with the local database copy. When the two differ, it queues an
 * "Import Infrastructure" manual execution carrying the remote data as JSON. A run stops early
 * when sync is disabled, the credential name does not parse, the credential is not a product
 * credential or its host is empty. Exceptions reaching the outer catch are logged instead of
 * propagating out of the timed run.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Extensibility.Credentials;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Servers;
using Privobex.BuildMaster.VariableFunctions;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Windows.ServiceApplication.General
{
    internal sealed class InfrastructureSyncTimedExecuter : TimedExecuter
    {
        public override bool AllowTrigger => true;
        protected override int Throttle => BuildMasterConfig.InfrastructureSync.Frequency;

        protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken cancellationToken, object triggeredArguments)
        {
            try
            {
                if (!BuildMasterConfig.InfrastructureSync.Enabled)
                    return;

                var credentialName = CredentialName.TryParse(BuildMasterConfig.InfrastructureSync.CredentialName);
                if (credentialName == null)
                    return;

                // The lookup starts here and is awaited only when its Configuration_Xml is read
                // below. The `as` cast on the deserialized object turns any other credential type
                // into null.
                var creds = new Context(false).Credentials_GetCredentialByNameAsync(credentialName.TypeName, credentialName.Name).ConfigureAwait(false);

                var privobexProductCreds = Persistence.DeserializeFromPersistedObjectXml((await creds).Configuration_Xml) as IPrivobexProductCredentials;
                if (privobexProductCreds == null)
                {
                    this.LogError("Invalid credential type specified for infrastructure sync.");
                    return;
                }

                var url = privobexProductCreds.Host;
                if (string.IsNullOrEmpty(url))
                    return;


                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    url = "http://" + url;
                if (!url.EndsWith("/"))
                    url += "/";
                url += "api/infrastructure/all/list";

                this.LogDebug($"Querying {url} for infrastructure changes...");

                var request = WebRequest.CreateHttp(url);
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.UserAgent = "BuildMaster/" + typeof(InfrastructureSyncTimedExecuter).Assembly.GetName().Version;
                request.Headers.Add("X-ApiKey", GetClearValue(privobexProductCreds.ApiKey));
                // Windows credentials of the service account are sent alongside the X-ApiKey
                // header.
                request.UseDefaultCredentials = true;

                AllInfrastructureJsonModel remoteInfrastructure;
                try
                {
                    using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                    using (var stream = response.GetResponseStream())
                    using (var sr = new StreamReader(stream, PrivobexLib.UTF8Encoding))
                    using (var jtr = new JsonTextReader(sr))
                    {
                        try
                        {
                            remoteInfrastructure = (AllInfrastructureJsonModel)new JsonSerializer().Deserialize(jtr, typeof(AllInfrastructureJsonModel));
                        }
                        catch (Exception ex)
                        {
                            this.LogWithDetails(MessageLevel.Error, $"Response body from \"{url}\" could not be loaded as JSON.", ex.ToString());
                            return;
                        }
                    }
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // For an HTTP error with a response, the server's body becomes the new
                    // exception's message. The outer catch then logs the server's explanation
                    // rather than only the status.
                    using (var stream = ex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                        throw new WebException(reader.ReadToEnd(), ex, ex.Status, ex.Response);
                }

                var localInfrastructure = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());

                // Comparing hash codes first cheaply rules out a change. Equals confirms a match
                // only when the hashes agree.
                if (localInfrastructure.GetHashCode() == remoteInfrastructure.GetHashCode() && localInfrastructure.Equals(remoteInfrastructure))
                {
                    this.LogDebug("Infrastructure has not changed; nothing to do."); 
                    return;
                }

                byte[] bytes;
                using (var content = new MemoryStream())
                {
                    // leaveOpen is true so disposing the writer flushes its small 16-character
                    // buffer without closing the MemoryStream. ToArray runs after the writer block
                    // ends, so it sees every written byte.
                    using (var writer = new StreamWriter(content, PrivobexLib.UTF8Encoding, 16, true))
                    using (var jsonWriter = new JsonTextWriter(writer))
                    {
                        new JsonSerializer().Serialize(jsonWriter, remoteInfrastructure);
                    }

                    bytes = content.ToArray();
                }

                // Mirror and IncludeVariables are fixed to true. Only DryRun follows
                // configuration, so a dry-run setting controls whether the import actually changes
                // anything.
                var importInfrastructureExecution = new ImportInfrastructureExecution
                {
                    DryRun = BuildMasterConfig.InfrastructureSync.DryRun,
                    IncludeVariables = true,
                    Mirror = true,
                    InfrastructureJson = bytes
                };

                this.LogDebug("Starting \"Import Infrastructure\" execution...");
                var executionId = DB.Executions_CreateManualExecution("Import Infrastructure", Persistence.SerializeToPersistedObjectXml(importInfrastructureExecution)).Value;
                this.LogDebug($"Execution created (ID={executionId}).");
                this.LogDebug("Triggering executer...");

                // Run is called right after the execution row is created, as the preceding
                // "Triggering executer" log line announces.
                PlanActionExecuter.Run();
            }
            catch (Exception ex)
            {
                // Message goes in the summary and the full exception with stack trace in the
                // details.
                this.LogWithDetails(MessageLevel.Error, "Unhandled exception synchronizing infrastructure: " + ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Copies the SecureString into an unmanaged Unicode buffer and reads it into a managed
        /// string. The finally block zeroes and frees the buffer even if the read throws.
        /// </summary>
        private static string GetClearValue(SecureString secure)
        {
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
