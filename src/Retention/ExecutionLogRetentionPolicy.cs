/*
 * Purges execution logs for the builds this policy selects, passing the policy's environment ID
 * with each purge. When a retention size in MB is set, the policy runs only while the
 * ScopedExecutionLogEntries table is at or above that size. The purge measures the table again
 * before each build and stops once it drops below. Size comes from SQL Server's sp_spaceused on
 * its own connection, not through the Context, and any failure to measure reads as 0 MB.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention
{
    internal sealed class ExecutionLogRetentionPolicy : RetentionPolicyBase
    {
        public ExecutionLogRetentionPolicy(RetentionPolicies_Extended policy)
            : base(policy)
        {
        }

        public override async Task PurgeAsync(CancellationToken cancellationToken)
        {
            LogSink.LogDebug(this, "Getting list of qualifying builds...");

            using var db = new Context { Timeout = 1000 };
            var builds = await db.RetentionPolicies_GetBuildsWithLogsToPurgeAsync(this.Policy.RetentionPolicy_Id);
            LogSink.LogDebug(this, $"Found {builds.Count} builds.");
            foreach (var build in builds)
            {
                // Measured again before each build, so deletion halts as soon as the table is
                // below the limit. With a 1000 MB size, reading 1200 MB and then 950 MB means the
                // first build is purged and the purge ends before the second.
                if (this.Policy.Retention_Size != null)
                {
                    var logSize = await GetLogTableSizeMbAsync();
                    if (logSize < this.Policy.Retention_Size)
                    {
                        LogSink.LogDebug(this, "No more logs will be deleted because a retention size is set.");
                        return;
                    }
                }

                var message = "Purging execution logs for " + build.Application_Name + " " + build.Release_Name + " (build " + build.Build_Number + ")";
                if (!string.IsNullOrEmpty(this.Policy.PurgeIn_Environment_Name))
                    message += " to " + this.Policy.PurgeIn_Environment_Name + "...";
                else
                    message += "...";

                LogSink.LogDebug(this, message);

                if (!this.Simulation)
                {
                    // Skipped in simulation, so only the message above is logged.
                    var rowsDeleted = (long)await db.Builds_PurgeExecutionLogsAsync(build.Build_Id, this.Policy.PurgeIn_Environment_Id, null, null, null);
                    LogSink.LogDebug(this, $"Purged {rowsDeleted} logs.");
                }
            }
        }

        protected override async ValueTask<bool> IsReadyToRunAsync()
        {
            if (this.Policy.Retention_Size == null)
                return true;

            return await this.CheckLogSizeConditionAsync();
        }

        private async Task<bool> CheckLogSizeConditionAsync()
        {
            var logSize = await GetLogTableSizeMbAsync();
            LogSink.LogDebug(this, $"Log size is {logSize} MB");
            // Uses >= to run, while PurgeAsync stops only on <, so a table exactly at the limit
            // both starts the policy and gets at least one build purged.
            return logSize >= this.Policy.Retention_Size;
        }

        /// <summary>
        /// Reads the data column of sp_spaceused for the log table, such as "1536000 KB", and
        /// converts it to whole MB by integer division: 1536000 / 1024 = 1500. Text in another
        /// format, no row, or any exception yields 0. That is below any positive retention size, so
        /// the policy does not run and PurgeAsync stops.
        /// </summary>
        private async Task<long> GetLogTableSizeMbAsync()
        {
            try
            {
                using (var conn = new SqlConnection(CoreConfig.DbConnectionString))
                using (var cmd = new SqlCommand("sp_spaceused", conn))
                {
                    await conn.OpenAsync();

                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(new SqlParameter("objname", "ScopedExecutionLogEntries"));

                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            var data = reader["data"].ToString();
                            var logMatch = Regex.Match(data, @"^(?<1>[0-9]+)\s+KB$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

                            if (logMatch.Success)
                            {
                                return long.Parse(logMatch.Groups[1].Value) / 1024;
                            }

                            LogSink.LogWarning(this, "Could not match log file size from data: " + data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogSink.LogWarning(this, "Could not calculate Execution Log table size: " + ex);
            }

            return 0;
        }
    }
}
