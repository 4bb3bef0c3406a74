/*
 * Fetches the full infrastructure list as JSON from a remote server named by a secure resource, on
 * a timer and only while sync is enabled. The result is compared with a model built from the local
 * database; when the two differ, the remote model is serialized again and saved as a manual import
 * execution with the dry-run flag from configuration. The dispatcher runner is then asked to run
 * so that execution can start. Every failure ends the run with a log entry, and no step is
 * retried.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Infrastructure;
using Privobex.Diagnostics;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.IO;
using Privobex.Serialization;
using Newtonsoft.Json;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Infrastructure Sync")]
    [Description("Synchronizes infrastructure with another instance of BuildMaster, Otter, or Hedgehog.")]
    internal sealed class InfrastructureSyncRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Seconds between runs come from the sync frequency setting.
        /// </summary>
        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(BuildMasterConfig.InfrastructureSync.Frequency);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            try
            {
                // Enabled is read on each run, so switching it off stops later runs without other
                // changes.
                if (!BuildMasterConfig.InfrastructureSync.Enabled)
                    return;

                // An unresolvable resource name ends the run silently, with no log entry.
                var resource = SecureResource.TryCreate(BuildMasterConfig.InfrastructureSync.SecureResourceName, ResourceResolutionContext.None);
                if (resource is null)
                    return;

                TokenCredentials credentials;
                string serverUrl;

                // Only two resource types are accepted. Each credential is hard-cast, so a
                // non-token credential throws and is logged by the outer catch, while a null one
                // passes the cast and is rejected below.
                if (resource is BuildMasterSecureResource bmResource)
                {
                    serverUrl = bmResource.ServerUrl;
                    credentials = (TokenCredentials)bmResource.GetCredentials(CredentialResolutionContext.None);
                }
                else if (resource is OtterSecureResource otter)
                {
                    serverUrl = otter.ServerUrl;
                    credentials = (TokenCredentials)otter.GetCredentials(CredentialResolutionContext.None);
                }
                else
                {
                    this.LogError("Invalid resource type specified for infrastructure sync.");
                    return;
                }

                if (string.IsNullOrEmpty(serverUrl))
                {
                    this.LogError("Invalid ServerUrl specified.");
                    return;
                }

                if (credentials is null)
                {
                    this.LogError("A Token/API Key Secure Resource is required.");
                    return;
                }

                if (!serverUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    serverUrl = "http://" + serverUrl;
                if (!serverUrl.EndsWith("/"))
                    serverUrl += "/";

                serverUrl += "api/infrastructure/all/list";
                this.LogDebug($"Querying {serverUrl} for infrastructure changes...");

                var request = WebRequest.CreateHttp(serverUrl);
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.UserAgent = "BuildMaster/" + typeof(InfrastructureSyncRunner).Assembly.GetName().Version;
                // The token is stored in protected form and is only unprotected here, as the value
                // of the API key header.
                request.Headers.Add("X-ApiKey", AH.Unprotect(credentials.Token));
                // The default credentials of the service's own security context are sent along
                // with the API key.
                request.UseDefaultCredentials = true;

                AllInfrastructureJsonModel upstreamInfra;
                try
                {
                    using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                    using (var responseStream = response.GetResponseStream())
                    using (var reader = new StreamReader(responseStream, PrivobexLib.UTF8Encoding))
                    using (var jsonReader = new JsonTextReader(reader))
                    {
                        try
                        {
                            // A body that cannot be deserialized ends the run with a log entry,
                            // before anything is compared or imported.
                            upstreamInfra = new JsonSerializer().Deserialize<AllInfrastructureJsonModel>(jsonReader);
                        }
                        catch (Exception ex)
                        {
                            this.LogError($"Response body from \"{serverUrl}\" could not be loaded as JSON.", ex.ToString());
                            return;
                        }
                    }
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    using (var stream = ex.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                        throw new WebException(reader.ReadToEnd(), ex, ex.Status, ex.Response);
                }

                // The local model has the same type as the remote one, so the two can be compared
                // directly.
                var localInfra = new AllInfrastructureJsonModel(Infrastructure_GetInfrastructure());

                // The hash test is a cheap first check; Equals confirms the match, and an
                // unchanged infrastructure stops the run before an execution is created.
                if (localInfra.GetHashCode() == upstreamInfra.GetHashCode() && localInfra.Equals(upstreamInfra))
                {
                    this.LogDebug("Infrastructure has not changed; nothing to do.");
                    return;
                }

                byte[] jsonBytes;

                using (var ms = new MemoryStream())
                {
                    // The writer leaves the stream open, and ToArray is called only after the
                    // writer is disposed, so all buffered JSON has been flushed into the stream.
                    using (var sw = new StreamWriter(ms, PrivobexLib.UTF8Encoding, 16, true))
                    using (var writer = new JsonTextWriter(sw))
                        new JsonSerializer().Serialize(writer, upstreamInfra);

                    jsonBytes = ms.ToArray();
                }

                // Variables are included, Mirror is set, and only DryRun comes from configuration.
                var execution = new ImportInfrastructureExecution
                {
                    DryRun = BuildMasterConfig.InfrastructureSync.DryRun,
                    IncludeVariables = true,
                    Mirror = true,
                    InfrastructureJson = jsonBytes
                };

                this.LogDebug("Starting \"Import Infrastructure\" execution...");

                // The execution is saved as persisted XML under the name "Import Infrastructure";
                // the returned id is used only in the log message below.
                var executionId = Executions_CreateManualExecution("Import Infrastructure", Persistence.SerializeToPersistedObjectXml(execution)).Value;

                this.LogDebug($"Execution created (ID={executionId}).");
                this.LogDebug("Triggering executer...");

                // The new execution is left in the database for the dispatcher runner, which this
                // call asks to run.
                ExecutionDispatcherRunner.Run();
            }
            catch (Exception ex)
            {
                // A failure in any step is logged here and does not leave this method.
                this.LogError("Unhandled exception synchronizing infrastructure: " + ex.Message, ex.ToString());
            }
        }
    }
}
