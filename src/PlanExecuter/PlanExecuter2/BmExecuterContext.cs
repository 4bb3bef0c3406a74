/*
 * Holds the scope ids of one execution (application group, application, release, build,
 * environment and workflow) and derives narrower copies for a deployable or a server.
 * ForDeployable and ForServer copy every other id, and they return the same instance when the id
 * is unchanged. Variable values for the exact set of ids are loaded by one stored procedure call
 * the first time the lazy dictionary is read.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter.PlanExecuter2
{
    internal sealed class BmExecuterContext : IGenericBuildMasterContext
    {
        /// <summary>
        /// Keyed by variable name, ignoring case; each value keeps a reference to this context, so
        /// its later lookups use the same scope ids.
        /// </summary>
        private readonly Lazy<Dictionary<string, BmSystemVariable>> variables;

        public BmExecuterContext(BuildExecutions_Extended execution) : this()
        {
            this.ApplicationGroupId = execution.ApplicationGroup_Id;
            this.ApplicationId = execution.Application_Id;
            this.ReleaseNumber = execution.Release_Number;
            this.BuildNumber = execution.Build_Number;
            this.ExecutionId = execution.Execution_Id;
            this.EnvironmentId = execution.Environment_Id;
            this.WorkflowId = execution.Workflow_Id;
        }
        /// <summary>
        /// DeployableId and ServerId come from the arguments and all other ids from source;
        /// variables are not copied, because this() gives the copy its own lazy load.
        /// </summary>
        private BmExecuterContext(BmExecuterContext source, int? deployableId, int? serverId) : this()
        {
            this.ApplicationGroupId = source.ApplicationGroupId;
            this.ApplicationId = source.ApplicationId;
            this.ReleaseNumber = source.ReleaseNumber;
            this.BuildNumber = source.BuildNumber;
            this.DeployableId = deployableId;
            this.ExecutionId = source.ExecutionId;
            this.EnvironmentId = source.EnvironmentId;
            this.ServerId = serverId;
            this.WorkflowId = source.WorkflowId;
        }
        private BmExecuterContext()
        {
            this.variables = new Lazy<Dictionary<string, BmSystemVariable>>(this.GetVariables);
        }

        public int? ApplicationGroupId { get; private set; }
        public int ApplicationId { get; private set; }
        public string ReleaseNumber { get; private set; }
        public string BuildNumber { get; private set; }
        public int? DeployableId { get; private set; }
        public int ExecutionId { get; private set; }
        public int? EnvironmentId { get; private set; }
        public int? ServerId { get; private set; }
        public int? WorkflowId { get; private set; }

        int? IGenericBuildMasterContext.ApplicationId => this.ApplicationId;
        int? IGenericBuildMasterContext.ExecutionId => this.ExecutionId;

        public BmExecuterContext ForDeployable(int? deployableId)
        {
            // Nullable comparison treats null as equal to null, so ForDeployable(null) on a
            // context without a deployable returns that context unchanged.
            if (deployableId == this.DeployableId)
                return this;

            return new BmExecuterContext(this, deployableId, this.ServerId);
        }

        public BmExecuterContext ForServer(int? serverId)
        {
            if (serverId == this.ServerId)
                return this;

            return new BmExecuterContext(this, this.DeployableId, serverId);
        }

        private Dictionary<string, BmSystemVariable> GetVariables()
        {
            // ToDictionary throws ArgumentException if the procedure returns two rows whose names
            // differ only in case.
            return StoredProcs.Variables_GetVariableValues(this.EnvironmentId, this.ServerId, this.ApplicationGroupId, this.ApplicationId, this.DeployableId, this.ReleaseNumber, this.BuildNumber, this.ExecutionId).Enumerate().ToDictionary(v => v.Variable_Name, v => new BmSystemVariable(v, this), StringComparer.OrdinalIgnoreCase);
        }
    }
}
