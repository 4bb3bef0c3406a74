/*
 * Log context for errors from automatic builds: it is built from a schedule row, carries that
 * schedule's application, schedule and source-control provider IDs, and reports no event listener,
 * requirement or header notification.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Files;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class AutomaticBuildLogContext : SimpleBuildMasterContext, IBuildMasterLogContext, IGenericBuildMasterContext, IVariableFunctionContext
    {
        public AutomaticBuildLogContext(BuildSchedules_Extended schedule)
            : base(null, schedule.Application_Id, null, null, null, null, null, null, null, null)
        {
            this.ScheduleId = schedule.Schedule_Id;
            this.ProviderId = schedule.SourceControl_Provider_Id;
        }

        public int? ProviderId { get; }

        public int? ScheduleId { get; }

        /// <summary>
        /// These members are declared with new, so they hide the base members only when read
        /// through this type; reads through a base type still see the base values.
        /// </summary>
        public new int? EventListenerId => null;

        public new int? RequirementId => null;

        public new bool DisplayHeaderNotification => false;
    }
}
