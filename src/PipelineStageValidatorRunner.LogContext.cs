/*
 * Adds a constructor to the requirement log context that copies the application, release, build
 * and pipeline stage fields of a verification id into the base log context.
 */
namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    partial class PipelineStageValidatorRunner
    {
        partial class RequirementLogContext
        {
            public RequirementLogContext(VerificationId id)
                : base(applicationId: id.ApplicationId, buildId: id.BuildId, releaseId: id.ReleaseId, releaseNumber: id.ReleaseNumber, buildNumber: id.BuildNumber, pipelineStageName: id.PipelineStageName)
            {
            }
        }
    }
}
