/*
 * Runs a plan in response to a recorded event occurrence, exposing that occurrence's application,
 * plus whatever release, build, environment, promotion and pipeline stage its details name, as the
 * execution's identity. CreateAsync is the only way to build an instance. It reads the occurrence
 * and its name/value details from the database, resolves each referenced record and fills the
 * private fields, which the overriding properties then read. During execution, server and
 * directory context switches are resolved against the shared BuildMasterExecutionContext, and
 * global variables are looked up through a cascade built from that context alone.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed class EventListenerExecuter : BuildMasterExecuter
    {
        /// <summary>
        /// Assigned once through the object initializer in CreateAsync. Every field except
        /// executionId and eventOccurence can remain null when the matching detail is absent or its
        /// lookup finds nothing.
        /// </summary>
        private int executionId;
        private EventOccurences_Extended eventOccurence;
        private Releases_Slim release;
        private Builds_Slim build;
        private Environments_Extended environment;
        private BuildPromotions_Extended promotion;
        private string pipelineStageName;

        /// <summary>
        /// Private so callers must go through CreateAsync, which fills eventOccurence before any of
        /// the properties below can dereference it.
        /// </summary>
        private EventListenerExecuter(ScopedStatementBlock plan)
            : base(plan)
        {
        }

        public override int? ApplicationId => this.eventOccurence.Application_Id;
        public override int? ApplicationGroupId => this.eventOccurence.ApplicationGroup_Id;
        public override string ApplicationName => this.eventOccurence.Application_Name;
        public override int? ReleaseId => this.release?.Release_Id;
        public override string ReleaseNumber => this.release?.Release_Number;
        public override string ReleaseName => this.release?.Release_Name;
        public override int? BuildId => this.build?.Build_Id;
        public override string BuildNumber => this.build?.Build_Number;
        public override int? EnvironmentId => this.environment?.Environment_Id;
        public override string EnvironmentName => this.environment?.Environment_Name;
        public override int ExecutionId => this.executionId;
        public override int? PromotionId => this.promotion?.Promotion_Id;
        /// <summary>
        /// Null when no promotion was resolved; otherwise parsed from the promotion's application
        /// and pipeline name.
        /// </summary>
        public override RaftItemId PipelineId => this.promotion != null
            ? RaftItemId.TryParse(RaftItemType.Pipeline, this.promotion.Application_Id, this.promotion.Pipeline_Name)
            : null;
        /// <summary>
        /// A stage name given in the occurrence details wins over the promotion's stage: a detail
        /// of 'Test' with a promotion stage of 'Prod' gives 'Test'.
        /// </summary>
        public override string PipelineStageName => this.pipelineStageName ?? this.promotion?.PipelineStage_Name;

        public static async Task<EventListenerExecuter> CreateAsync(int executionId, int eventOccurrenceId, ScopedStatementBlock plan)
        {
            using (var db = new Data.DB.Context())
            {
                var response = await db.Events_GetEventOccurrenceAsync(eventOccurrenceId);
                var eventOccurence = response.EventOccurences_Extended.FirstOrDefault();
                // A missing occurrence is the one lookup that aborts creation; every other missing
                // record just leaves its field null.
                if (eventOccurence == null)
                    throw new ArgumentException($"Event occurrence ID={eventOccurrenceId} not found.");

                // Keys compare ignoring case, so a detail named 'release_number' also matches
                // below. Two details whose names differ only by case make ToDictionary throw.
                var details = response.EventOccurenceDetails.ToDictionary(d => d.Detail_Name, d => (object)d.Detail_Value, StringComparer.OrdinalIgnoreCase);

                Releases_Slim release = null;
                Builds_Slim build = null;
                Environments_Extended environment = null;
                BuildPromotions_Extended promotion = null;
                string pipelineStageName = null;

                if (details.TryGetValue("Release_Number", out object releaseNumberObj) && releaseNumberObj is string releaseNumber)
                {
                    release = await db.Releases_GetReleaseSlimAsync(eventOccurence.Application_Id, releaseNumber);

                    // The build is looked up only inside the release branch, because it is keyed
                    // by application, release number and build number together.
                    if (details.TryGetValue("Build_Number", out object buildNumberObj) && buildNumberObj is string buildNumber)
                        build = await db.Builds_GetBuildSlimAsync(eventOccurence.Application_Id, releaseNumber, buildNumber);
                }

                // Matched only when the stored value is a boxed int; a value of any other type
                // leaves the environment null.
                if (details.TryGetValue("Environment_Id", out object envIdObj) && envIdObj is int environmentId)
                {
                    var envResponse = await db.Environments_GetEnvironmentAsync(environmentId);
                    environment = envResponse.Environments_Extended.FirstOrDefault();
                }

                if (details.TryGetValue("Promotion_Id", out object promotionIdObj) && promotionIdObj is int promotionId)
                    promotion = await db.Builds_GetPromotionAsync(promotionId);

                if (details.TryGetValue("PipelineStage_Name", out object pipelineStageObj) && pipelineStageObj is string)
                    pipelineStageName = (string)pipelineStageObj;

                return new EventListenerExecuter(plan)
                {
                    executionId = executionId,
                    eventOccurence = eventOccurence,
                    release = release,
                    build = build,
                    environment = environment,
                    promotion = promotion,
                    pipelineStageName = pipelineStageName
                };
            }
        }

        public override async Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext)
        {
            var context = (BuildMasterExecutionContext)currentContext.ExternalContext;

            // Context types compare ignoring case, so 'Server' and 'SERVER' both take this branch.
            if (string.Equals(contextType, "server", StringComparison.OrdinalIgnoreCase))
            {
                ServerInfo server;

                try
                {
                    server = await this.GetServerAsync(contextValue, currentContext.CancellationToken, currentContext.LogScope as ScopedLogger);
                }
                catch (Exception ex)
                {
                    // Any resolution error is rethrown as an execution failure whose message
                    // carries the full exception text, including its stack trace.
                    throw new ExecutionFailureException($"Unable to initialize server {contextValue}: {ex}");
                }

                if (server == null)
                    throw new ExecutionFailureException("Could not resolve server " + contextValue);

                return context.WithServer(server);
            }
            else if (string.Equals(contextType, "directory", StringComparison.OrdinalIgnoreCase))
            {
                return context.WithDirectory(contextValue);
            }
            else
            {
                // Only server and directory are accepted; any other context type fails the
                // execution.
                throw new ExecutionFailureException(true, "Cannot set " + contextType + " context in a build trigger execution.");
            }
        }

        public override Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context)
        {
            // Unlike the pipeline stage executer, only the execution context is passed, so no
            // build, release or stage narrows the cascade, and the last flag is false.
            var simpleContext = new Extensibility.SimpleBuildMasterContext((BuildMasterExecutionContext)context.ExternalContext);
            return Task.FromResult(BuildMasterVariable.GetCascadedVariable(variableName.Name, simpleContext, null, null, true, false));
        }
    }
}
