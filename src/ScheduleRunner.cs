/*
 * Periodic dispatcher for recurring build schedules. Each pass loads the active schedules once,
 * filters them through ShouldRun against one captured instant, and starts a build for each
 * schedule that passes. ShouldRun checks the type and active flag, then the daily time window and
 * minimum gap (IsInDailyWindow), then the day rules for Daily, Weekly or Monthly recurrence, and
 * finally the recurrence frequency measured from the last execution. Errors from starting one
 * build are logged with the schedule's context and do not stop the remaining builds.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [Category("Automatic Builds")]
    [DisplayName("Scheduled Build Dispatcher")]
    internal sealed class ScheduleRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval
        {
            // The throttle setting is multiplied by 60 seconds, so a value of 5 gives a pass every
            // 5 minutes.
            get { return new TimeSpan(0, 0, BuildMasterConfig.Service.ScheduleExecuterThrottle * 60); }
        }

        protected async override Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            // One instant is used for the whole pass, so every schedule is judged against the same
            // time.
            var now = DateTime.UtcNow;

            var builds = (await new DB.Context(false).BuildSchedules_GetBuildSchedulesAsync(null, (YNIndicator)true))
                .Where(s => ShouldRun(s, now))
                .ToList();
            LogSink.LogDebug(this, builds.Count + " scheduled builds found.");

            foreach (var build in builds)
                ExecuteScheduledBuild(build);
        }
        private void ExecuteScheduledBuild(BuildSchedules_Extended build)
        {
            Logger.Information("Running scheduled build for schedule #" + build.Schedule_Id.ToString());

            try
            {
                API.Builds.ExecuteScheduledBuild(build.Application_Id, build.Schedule_Id);
            }
            catch (Exception ex)
            {
                LogSink.Log(this, MessageLevel.Error, string.Format("Error executing scheduled build {0} (ID={1}) for application (ID={2}): {3}", build.Schedule_Name, build.Schedule_Id, build.Application_Id, ex.Message), ex.ToString(), this.LogCategory, new AutomaticBuildLogContext(build));
            }
        }
        /// <summary>
        /// The caller passes local time. The start and end bounds are minutes past midnight and
        /// both are inclusive, so 480 and 1020 allow 08:00 to 17:00. The minimum gap is checked
        /// only when there is a last execution and a positive interval, because a null interval
        /// compares as false. For example, with an interval of 60, a last run at 09:15 and now at
        /// 10:00, the gap is 45 minutes and the check fails.
        /// </summary>
        private static bool IsInDailyWindow(BuildSchedules_Extended schedule, DateTime now)
        {
            var nowTime = now.TimeOfDay;
            if (schedule.StartTime_Minutes != null && nowTime < TimeSpan.FromMinutes(schedule.StartTime_Minutes.Value))
                return false;
            if (schedule.EndTime_Minutes != null && nowTime > TimeSpan.FromMinutes(schedule.EndTime_Minutes.Value))
                return false;

            if (schedule.LastExecution_Date != null && schedule.DailyInterval_Minutes > 0)
            {
                var lastrun = schedule.LastExecution_Date.Value.ToLocalTime();
                if ((now - lastrun).TotalMinutes < schedule.DailyInterval_Minutes.Value)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns false at the first failing rule. Monthly schedules must use "Day" or "Week"
        /// relativity, and any recurrence type other than Daily, Weekly or Monthly never runs.
        /// </summary>
        private static bool ShouldRun(BuildSchedules_Extended schedule, DateTime utcNow)
        {
            if (schedule.Schedule_Type != Domains.BuildScheduleTypes.Recurring || !schedule.Active_Indicator)
                return false;

            var now = utcNow.ToLocalTime();

            if (!IsInDailyWindow(schedule, now))
                return false;

            if (schedule.Recurrence_Type == Domains.ScheduleRecurrenceTypes.Monthly)
            {
                if (schedule.RecurrenceMonthlyDay_Value != null && now.Day != (int?)schedule.RecurrenceMonthlyDay_Value)
                    return false;
                // "Day" matches only the last day of the month: on the 31st of January, adding one
                // day moves into February.
                if (schedule.RecurrenceMonthlyRelativityDay_Type == "Day")
                {
                    if (now.Date.AddDays(1).Month == now.Month)
                        return false;
                }
                else if (schedule.RecurrenceMonthlyRelativityDay_Type == "Week")
                {
                    int week = schedule.RecurrenceMonthlyRelativityWeek_Type switch
                    {
                        "First" => 0,
                        "Second" => 1,
                        "Third" => 2,
                        "Fourth" => 3,
                        _ => -1
                    };

                    if (week >= 0)
                    {
                        // (Day - 1) / 7 puts days 1 to 7 in week 0 and days 8 to 14 in week 1, so
                        // "First" takes the first seven days of the month.
                        if ((now.Date.Day - 1) / 7 != week)
                            return false;
                    }
                    else
                    {
                        // Any other week value matches the last seven days of the month. In a
                        // 30-day month, day 24 plus 7 leaves the month, but day 23 plus 7 does
                        // not, so days 24 to 30 match.
                        if (now.Date.AddDays(7).Month == now.Month)
                            return false;
                    }
                    if (schedule.RecurrenceMonthlyRelativityWeekDay_Value != null && now.DayOfWeek != (DayOfWeek)schedule.RecurrenceMonthlyRelativityWeekDay_Value.Value)
                        return false;
                }
                else
                {
                    return false;
                }
            }
            else if (schedule.Recurrence_Type == Domains.ScheduleRecurrenceTypes.Weekly)
            {
                // The mask is indexed by DayOfWeek, where Sunday is 0, so it needs a character for
                // each index from 0 to 6. Only 'N' in either case excludes a day.
                if (schedule.RecurrenceWeeklyDay_Mask != null && char.ToUpperInvariant(schedule.RecurrenceWeeklyDay_Mask[(int)now.DayOfWeek]) == 'N')
                   return false;
            }
            else if (schedule.Recurrence_Type != Domains.ScheduleRecurrenceTypes.Daily)
            {
                return false;
            }

            var lastExec = schedule.LastExecution_Date;
            // A schedule that has never run uses its creation time as the last execution, but only
            // if that time falls inside the daily window, so the frequency is counted from
            // creation.
            if (lastExec == null && schedule.CreatedOn_Date != null && IsInDailyWindow(schedule, schedule.CreatedOn_Date.Value.ToLocalTime()))
                lastExec = schedule.CreatedOn_Date;

            if (lastExec != null)
            {
                var lastRun = lastExec.Value.ToLocalTime();
                // A run earlier today that already passed the daily interval check needs no
                // frequency check. Frequency applies when the last run was on another day or when
                // no daily interval is set.
                if (lastRun.Date != now.Date || schedule.DailyInterval_Minutes == null)
                {
                    if (schedule.RecurrenceFrequency_Value != null)
                    {
                        if (schedule.Recurrence_Type == Domains.ScheduleRecurrenceTypes.Monthly)
                        {
                            // The next eligible month starts on the first of the month. A last run
                            // on 15 March with frequency 2 gives 1 May, so 30 April is rejected.
                            var next = new DateTime(lastRun.Year, lastRun.Month, 1, 0, 0, 0, DateTimeKind.Local).AddMonths(schedule.RecurrenceFrequency_Value.Value);
                            if (next.Date > now.Date)
                                return false;
                        }
                        else if (schedule.Recurrence_Type == Domains.ScheduleRecurrenceTypes.Weekly)
                        {
                            int lastAbsoluteWeek = CalculateAbsoluteWeek(lastRun);
                            int currentAbsoluteWeek = CalculateAbsoluteWeek(now);
                            if (lastAbsoluteWeek == currentAbsoluteWeek)
                                return lastRun.Date != now.Date; // weekly schedule configured to run twice in same week.
                            else if (currentAbsoluteWeek - lastAbsoluteWeek < schedule.RecurrenceFrequency_Value)
                                return false;
                        }
                        else
                        {
                            // With frequency 3, a last run on the 10th makes the 13th the next
                            // eligible day, so the 12th is rejected.
                            if (lastRun.Date.AddDays(schedule.RecurrenceFrequency_Value.Value) > now.Date)
                                return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Counts days from a fixed epoch in the same DateTimeKind as the input, adds one, and
        /// integer-divides by 7. Offsets 0 to 5 days give week 0 and offset 6 gives week 1, so each
        /// week boundary falls one day before a multiple of seven days.
        /// </summary>
        private static int CalculateAbsoluteWeek(DateTime dateTime)
        {
            return (int)((dateTime - new DateTime(1900, 1, 1, 0, 0, 0, dateTime.Kind)).TotalDays + 1) / 7;
        }
    }
}
