/*
 * Checks the automatic promotion requirements of builds that have a pipeline on a timer and
 * records each requirement's state in the database. RunAsync takes either one build (when given an
 * int build id) or every active build. It loads each distinct pipeline once per run and, for each
 * stage the build has not yet been promoted to, starts one subtask per automatic approval unless a
 * subtask with an equal VerificationId is still running. VerifyRequirementAsync evaluates the
 * requirement against the stage's environment ids and stores the result. VerificationId keys those
 * subtasks by build, stage and requirement index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.PromotionRequirements;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Table = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [Category("Promotion Requirements"), DisplayName("Pipeline Stage Validator")]
    [Description("Checks pipeline approval and requirement states.")]
    internal sealed partial class PipelineStageValidatorRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// The interval comes from the service's verifier throttle setting, read in seconds on each
        /// access.
        /// </summary>
        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(BuildMasterConfig.Service.PromotionRequirementVerifierThrottle);
        public static void Run() => WebUtil.RunExecuter("Pipeline Stage Validator");
        public static void Run(object arguments) => WebUtil.RunExecuter("Pipeline Stage Validator", arguments);
        protected override async Task RunAsync(System.Threading.CancellationToken cancellationToken, object arguments)
        {
            await ExtensionsManager.WaitForInitializationAsync();
            using (var db = new Context())
            {
                IEnumerable<Table.Builds_Slim> builds;
                // An int argument selects that one build regardless of its status; any other
                // argument, including null, selects all active builds.
                if (arguments is int buildId)
                {
                    this.LogDebug(string.Format("Getting specified build (ID={0})...", buildId));
                    builds = new[] { await db.Builds_GetBuildSlimByIdAsync(buildId) };
                }
                else
                {
                    this.LogDebug("Getting list of active builds...");
                    builds = await db.Builds_GetBuildsSlimAsync(null, null, BuildStatus.Active, null);
                }
                // Environment names map to ids case-insensitively, so a stage target named "prod"
                // matches an environment named "Prod".
                var environments = (await db.Environments_GetEnvironmentsAsync(null)).ToDictionary(e => e.Environment_Name, e => e.Environment_Id, StringComparer.OrdinalIgnoreCase);
                // Only pipelines that loaded are cached here, so a pipeline that fails to load is
                // retried for every build that references it within the same run.
                var pipelineCache = new Dictionary<RaftItemId, Pipeline>();
                foreach (var build in builds)
                {
                    if (string.IsNullOrEmpty(build.Pipeline_Name))
                        continue;
                    var raftId = RaftItemId.Parse(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, (ApplicationId)build.Application_Id, build.Pipeline_Name);

                    var pipeline = pipelineCache.GetValueOrDefault(raftId);
                    if (pipeline == null)
                    {
                        var load = PipelineCache.GetPipeline(raftId);
                        pipeline = load.Pipeline;
                        if (pipeline == null)
                            continue;

                        pipelineCache[raftId] = pipeline;
                    }

                    // Stages the build has already been promoted to, compared ignoring case; only
                    // the remaining stages are checked below.
                    var promotions = (await db.Builds_GetPromotionsAsync(build.Application_Id, build.Release_Number, build.Build_Number))
                        .Select(p => p.PipelineStage_Name)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    foreach (var stage in pipeline.Stages.Where(s => !promotions.Contains(s.Name)))
                    {
                        // Automatic requirements are numbered after the user and group approvals.
                        // For example, with 2 user approvals and 1 group approval, the first
                        // automatic requirement gets index 3 and the next gets 4; this index
                        // becomes the VerificationId's RequirementId.
                        int verificationIndex = stage.Gate.UserApprovals.Count + stage.Gate.GroupApprovals.Count;
                        foreach (var requirement in stage.Gate.AutomaticApprovals ?? new PromotionRequirement[0])
                        {
                            var verificationId = new VerificationId(build, stage.Name, verificationIndex);
                            // An earlier timer run may still be evaluating the same build, stage
                            // and requirement, so no second subtask is started for it.
                            if (!this.IsSubtaskRunning(verificationId))
                            {
                                // A null target name is looked up as an empty string, and a name
                                // with no matching environment yields 0, which the filter drops;
                                // the sorted set also removes duplicate ids.
                                var stageEnvironmentIds = stage.Targets.Select(t => environments.GetValueOrDefault(t.EnvironmentName ?? string.Empty)).Where(e => e > 0).ToSortedSet();

                                this.StartSubtask(verificationId, context => this.VerifyRequirementAsync(context, requirement, stageEnvironmentIds), "Verifying requirement...", new RequirementLogContext(verificationId));
                            }
                            
                            // The index advances even when the subtask is skipped, so each
                            // requirement keeps the same number on every run.
                            verificationIndex++;
                        }
                    }
                }
            }
        }

        private async Task VerifyRequirementAsync(TaskRunnerSubtask<VerificationId> context, PromotionRequirement requirement, ISet<int> environmentIds)
        {
            try
            {
                context.LogDebug($"Checking requirement {context.Id} ({requirement.GetDescription()})...");
                // The promotion context is built from the fields carried in the VerificationId
                // rather than from the build row.
                var promotionContext = new PromotionContext(context.Id.ApplicationId, context.Id.ReleaseNumber, context.Id.BuildNumber, context.Id.PipelineStageName, environmentIds);
                context.LogDebug("Checking status for build: " + promotionContext.BuildNumber);
                try
                {
                    var status = await requirement.GetStatusAsync(promotionContext);
                    context.LogDebug($"Status for requirement {context.Id} is {status}; recording to database...");
                    // Uses the status description when it is not empty, then the requirement's own
                    // description, and finally an empty string.
                    var message = AH.CoalesceString(status.Description?.ToString(), requirement.GetDescription()?.ToString()) ?? string.Empty;
                    // The first flag is true unless the state is Passed, and the second is true
                    // only when it is Failed, so a state that is neither gives (true, false).
                    await new Context(false).Promotions_SetAutomaticRequirementStatusAsync(
                        context.Id.RequirementId,
                        context.Id.ApplicationId,
                        context.Id.ReleaseNumber,
                        context.Id.BuildNumber,
                        context.Id.PipelineStageName,
                        status.State != PromotionRequirementState.Passed,
                        status.State == PromotionRequirementState.Failed,
                        message
                    );
                }
                catch (Exception ex)
                {
                    context.LogDebug("Unable to get the promotion status: " + ex.Message);
                    // A requirement that throws while being evaluated is recorded with the same
                    // flags as one that is neither passed nor failed, and the exception message is
                    // stored as the text.
                    await new Context(false).Promotions_SetAutomaticRequirementStatusAsync(
                        context.Id.RequirementId,
                        context.Id.ApplicationId,
                        context.Id.ReleaseNumber,
                        context.Id.BuildNumber,
                        context.Id.PipelineStageName,
                        true,
                        false,
                        ex.Message
                    );
                }
                context.LogDebug($"Status for requirement {context.Id} recorded.");
            }
            catch (Exception ex)
            {
                // Catches errors from logging and from either database write, including the write
                // in the inner catch, so the subtask ends with a logged error instead of an
                // exception.
                context.LogError("Unhandled exception checking requirement " + context.Id, ex);
            }
        }

        /// <summary>
        /// Identity uses only BuildId, RequirementId and the stage name; the other properties feed
        /// the promotion context and ToString.
        /// </summary>
        private sealed class VerificationId : IEquatable<VerificationId>, IComparable<VerificationId>, IComparable
        {
            public VerificationId(Table.Builds_Slim build, string stageName, int requirementId)
            {
                this.RequirementId = requirementId;
                this.ApplicationId = build.Application_Id.Value;
                this.ApplicationName = build.Application_Name;
                this.ReleaseNumber = build.Release_Number;
                this.BuildNumber = build.Build_Number;
                this.PipelineStageName = stageName;
                this.BuildId = build.Build_Id;
                this.ReleaseId = build.Release_Id;
            }
            public int RequirementId { get; }
            public int ApplicationId { get; }
            public int BuildId { get; }
            public int? ReleaseId { get; }
            public string ApplicationName { get; }
            public string ReleaseNumber { get; }
            public string BuildNumber { get; }
            public string PipelineStageName { get; }
            public int CompareTo(VerificationId other)
            {
                // The class defines no == operator, so this compares references; equal references
                // are equal, and a non-null instance sorts after null.
                if (this == other)
                    return 0;
                if (other == null)
                    return 1;

                int result = this.BuildId.CompareTo(other.BuildId);
                if (result != 0)
                    return result;

                result = this.RequirementId.CompareTo(other.RequirementId);
                if (result != 0)
                    return result;

                // Orders by build, then requirement index, then stage name, using a
                // culture-sensitive, case-sensitive string comparison with null treated as empty.
                return string.Compare(this.PipelineStageName ?? string.Empty, other.PipelineStageName ?? string.Empty);
            }
            int IComparable.CompareTo(object obj)
            {
                // A null argument or an object of any other type throws instead of being ordered.
                if (!(obj is VerificationId other))
                    throw new ArgumentException();

                return this.CompareTo(other);
            }
            public bool Equals(VerificationId other)
            {
                if (this == other)
                    return true;
                if (other == null)
                    return false;

                // Stage names are compared ordinally and case-sensitively. The case-insensitive
                // hash below still agrees with this, because strings that are equal here also hash
                // equally when case is ignored.
                return this.BuildId == other.BuildId
                    && this.RequirementId == other.RequirementId
                    && string.Equals(this.PipelineStageName, other.PipelineStageName);
            }
            public override bool Equals(object obj)
            {
                return this.Equals(obj as VerificationId);
            }
            public override int GetHashCode()
            {
                // For example, BuildId 5 and RequirementId 3 give 5<<24 | 3<<16 = 83886080 |
                // 196608 = 84082688, which is then XORed with the stage name's hash. The high bits
                // of large build ids are shifted out.
                return (this.BuildId << 24 | RequirementId << 16) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.PipelineStageName);
            }
            public override string ToString()
            {
                // Produces an identifier such as "MyApp:1.0:3:Integration:2", joining application,
                // release, build, stage and requirement index.
                return string.Join(":", this.ApplicationName, this.ReleaseNumber, this.BuildNumber, this.PipelineStageName, this.RequirementId);
            }
        }
        [Serializable]
        private sealed partial class RequirementLogContext : Extensibility.SimpleBuildMasterContext, Diagnostics.IBuildMasterLogContext
        {
            /// <summary>
            /// The subtask log context reports no requirement, provider, schedule or event listener
            /// ids and shows no header notification.
            /// </summary>
            public int? RequirementId => null;
            public int? ProviderId => null;
            public int? ScheduleId => null;
            public int? EventListenerId => null;
            public bool DisplayHeaderNotification => false;
        }
    }
}
