// Stand-in for the outside database access layer (Privobex.BuildMaster.Data.Tables and .Domains): row types with the columns the program reads, and the code constants stored in them.
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
#pragma warning disable IDE1006
    public class Servers
    {
        public int Server_Id;
        public string Server_Name;
        public string ServerType_Code;
        public string Agent_Configuration;
        public YNIndicator Active_Indicator;
        public YNIndicator LogServerErrors_Indicator;
    }

    public sealed class ServerRoles
    {
        public int ServerRole_Id;
        public string ServerRole_Name;
    }

    public sealed class ServerEnvironments
    {
        public int Server_Id;
        public int Environment_Id;
    }

    public sealed class ServerRoleServers
    {
        public int ServerRole_Id;
        public int Server_Id;
    }

    public sealed class Environments_Extended
    {
        public int Environment_Id;
        public string Environment_Name;
    }

    public sealed class ApplicationGroups
    {
        public int ApplicationGroup_Id;
        public int? Parent_ApplicationGroup_Id;
    }

    public sealed class Applications_Extended
    {
        public int Application_Id;
        public string Application_Name;
        public int? ApplicationGroup_Id;
        public YNIndicator Active_Indicator;
        public string ReleaseNumber_Scheme_Name;
    }

    public sealed class Releases_Slim
    {
        public int Release_Id;
        public int Application_Id;
        public string Application_Name;
        public string Release_Number;
        public string Release_Name;
        public long? Release_Sequence;
        public string ReleaseTemplate_Name;
    }

    public sealed class Builds_Slim
    {
        public int Build_Id;
        public int? Release_Id;
        public int? Application_Id;
        public string Application_Name;
        public string Release_Number;
        public string Release_Name;
        public string Build_Number;
        public string BuildStatus_Code;
        public string Pipeline_Name;
    }

    public sealed class BuildPromotions_Extended
    {
        public int Promotion_Id;
        public int Build_Id;
        public int? Release_Id;
        public int? Application_Id;
        public string Release_Number;
        public string Pipeline_Name;
        public string PipelineStage_Name;
        public string PromotionStatus_Name;
    }

    public sealed class ScheduledPromotions_Extended
    {
        public int Build_Id;
        public string Application_Name;
        public string Release_Number;
        public string Build_Number;
        public string PipelineStage_Name;
        public string Variables_Xml;
    }

    public sealed class ReleaseDeployables
    {
        public int Deployable_Id;
        public int? Referenced_Application_Id;
        public string Referenced_Release_Number;
    }

    /// <summary>A variable value of an execution (Execution_Id), a release (Release_Id) or a build (Build_Id).</summary>
    public sealed class VariableValues
    {
        public string Variable_Name;
        public string ValueType_Code;
        public byte[] Variable_Value;
    }

    public class Executions_Extended
    {
        public int Execution_Id;
        public string ExecutionMode_Code;
        public string ExecutionRunState_Code;
        public string ExecutionStatus_Code;
        public DateTime? CanceledOn_Date;
    }

    public sealed class PipelineStageTargetExecutions_Extended : Executions_Extended
    {
        public int? Application_Id;
        public int? Release_Id;
        public string Release_Number;
        public int? Build_Id;
        public string Build_Number;
        public int? Environment_Id;
        public string Environment_Name;
        public string Pipeline_Name;
        public string PipelineStage_Name;
        public int? PipelineStageTarget_Index;
        public string Plan_Name;
        public int? Promotion_Id;
    }

    public sealed class PipelineStageDeploymentExecutions_Extended : Executions_Extended
    {
        public int? Application_Id;
        public int? ApplicationGroup_Id;
        public string Application_Name;
        public int? Release_Id;
        public string Release_Number;
        public string Release_Name;
        public int? Build_Id;
        public string Build_Number;
        public int? Promotion_Id;
        public string Pipeline_Name;
        public string PipelineStage_Name;
    }

    public sealed class BuildTriggerExecutions_Extended : Executions_Extended
    {
        public string Plan_Name;
        public int? Application_Id;
        public string Application_Name;
        public int? ApplicationGroup_Id;
        public int? RepositoryMonitor_Id;
        public string RepositoryMonitor_Name;
        public string Webhook_Name;
        public string ReleaseNumberFilter_Text;
    }

    public sealed class EventListenerExecutions_Extended : Executions_Extended
    {
        public byte[] PlanText_Bytes;
        public int? EventOccurrence_Id;
    }

    public sealed class RetentionPolicyExecutions : Executions_Extended
    {
        public int? RetentionPolicy_Id;
        public YNIndicator Simulation_Indicator;
    }

    public sealed class DatabaseChangeScriptExecutions_Extended : Executions_Extended
    {
        public int Application_Id;
        public string Application_Name;
        public int? Server_Id;
        public string Server_Name;
        public string ScriptIds_Csv;
        public int? DatabaseConnection_Id;
    }

    public sealed class ManualExecutions_Extended : Executions_Extended
    {
        public string ExecutionType_Name;
        public string Execution_Configuration;
    }

    public sealed class DatabaseChangeScripts
    {
        public int Script_Id;
        public long Numeric_Release_Number;
        public string Script_Name;
        public string Script_Text;
        public Guid Script_Guid;
    }

    public sealed class DatabaseConnections
    {
        public string DatabaseConnection_Configuration;
        public YNIndicator RestrictEnvironment_Indicator;
        public int? Environment_Id;
        public string Environment_Name;
    }

    public sealed class EventOccurences_Extended
    {
        public int EventOccurence_Id;
        public string Event_Code;
        public DateTime Occurence_Date;
        public int? Application_Id;
        public string Application_Name;
        public int? ApplicationGroup_Id;
    }

    public sealed class EventOccurenceDetails
    {
        public int EventOccurence_Id;
        public string Detail_Name;
        /// <summary>A string, or an int for whole numbers.</summary>
        public object Detail_Value;
    }

    public sealed class EventListeners
    {
        public int EventListener_Id;
        public string EventListener_Configuration;
        public string Owner_User_Name;
        public YNIndicator Active_Indicator;
    }

    public sealed class EventListenerStages
    {
        public int EventListener_Id;
        public string PipelineStage_Name;
    }

    public sealed class EventListenerApplications
    {
        public int EventListener_Id;
        public int Application_Id;
    }

    public sealed class EventListenerApplicationGroups
    {
        public int EventListener_Id;
        public int ApplicationGroup_Id;
    }

    public sealed class RetentionPolicies_Extended
    {
        public int RetentionPolicy_Id;
        public string RetentionPolicy_Name;
        public string PurgeType_Code;
        public DateTime CreatedOn_Date;
        public DateTime? ModifiedOn_Date;
        public int? PurgeWindow_Start_Minutes;
        public int? PurgeWindow_Duration_Minutes;
        /// <summary>Megabytes: the artifact library or execution log size above which the policy purges.</summary>
        public long? Retention_Size;
        public int? PurgeIn_Environment_Id;
        public string PurgeIn_Environment_Name;
        public YNIndicator? PurgeOrphanedArtifacts_Indicator = YNIndicator.No;

        public string GetFriendlyName() => this.RetentionPolicy_Name ?? $"{this.PurgeType_Code} retention policy {this.RetentionPolicy_Id}";
    }

    public sealed class RepositoryMonitors_Extended
    {
        public int RepositoryMonitor_Id;
        public string RepositoryMonitor_Name;
        public string RepositoryMonitor_Configuration;
        public int? ExecuteOn_Server_Id;
        public string ExecuteOn_Server_Name;
        public string Plan_Name;
        public YNIndicator CreateVariables_Indicator;
        public YNIndicator Active_Indicator;
        public YNIndicator? Application_Active_Indicator;
        public string CronExpression_Text;
        public string BranchFilter_Text;
        public int? Application_Id;
        public int? ApplicationGroup_Id;
    }

    public sealed class RepositoryMonitorStates
    {
        public int Application_Id;
        public string Branch_Name;
        public string RepositoryState_Configuration;
    }

    public sealed class Artifacts_Extended
    {
        public int Build_Id;
        public string Artifact_Name;
        /// <summary>Relative to the artifacts base path, e.g. A1/R2/B3/Setup.zip.</summary>
        public string Artifact_Path;
        public int Application_Id;
        public int Release_Id;
        public string Release_Number;
        public string Build_Number;
        public int? Deployable_Id;
    }

    public sealed class ConfigurationValues
    {
        /// <summary>Section and key, e.g. Service.PlanExecuterThrottle.</summary>
        public string Key_Name;
        public string Value_Text;
    }

    public sealed class Users
    {
        public byte[] Password_Bytes;
    }

    public sealed class Roles
    {
        public int Role_Id;
        public string Role_Name;
        public string Task_Ids_Csv;
    }

    public sealed class SecurityTasks
    {
        public int Task_Id;
    }

    public sealed class IssueSources
    {
        public string IssueSource_Name;
        public int? Application_Id;
        public string IssueSource_Configuration;
    }

    public sealed class Issues
    {
        public int Issue_Id;
        public int IssueSource_Id;
        public int Application_Id;
        public string Release_Number;
        public string Issue_Key;
        public string Issue_Title;
        public string IssueType_Name;
        public string IssueStatus_Name;
        public YNIndicator Closed_Indicator;
        public string Issue_Description;
        public string Submitter_Name;
        public DateTime? Submitted_Date;
        public string Issue_Url;
        public DateTime? LastSync_Date;
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    public static class ExecutionMode
    {
        public const string Build = "B", DatabaseChangeScript = "D", Manual = "M", BuildTrigger = "T", EventListener = "L", RetentionPolicy = "R", PipelineStage = "P";

        public static string GetName(string code) => code switch
        {
            Build => "Build",
            DatabaseChangeScript => "Database Change Script",
            Manual => "Manual",
            BuildTrigger => "Build Trigger",
            EventListener => "Event Listener",
            RetentionPolicy => "Retention Policy",
            PipelineStage => "Pipeline Stage",
            _ => code
        };
    }

    public static class ExecutionRunState
    {
        public const string Pending = "P", Executing = "X", Completed = "C";
    }

    public static class ExecutionStatus
    {
        public const string Normal = "N", Warning = "W", Error = "E";
    }

    public static class ServerStatus
    {
        public const string Unknown = "Unknown", Ready = "Ready", Error = "Error", Updating = "Updating";
    }

    public static class ServerTypeCodes
    {
        public const string Server = "S";
    }

    public static class BuildStatus
    {
        public const string Active = "Active", Deployed = "Deployed";
    }

    public static class ReleaseStatus
    {
        public const string Active = "Active", Deployed = "Deployed", Canceled = "Canceled";
    }

    public static class PromotionStatus
    {
        public const string Pending = "Pending", Completed = "Completed", Failed = "Failed";
    }

    public static class RetentionPolicyTypeCodes
    {
        public const string Release = "Release", Build = "Build", ExecutionLog = "ExecutionLog", Artifact = "Artifact";
    }

    public static class VariableValueType
    {
        public const string Scalar = "S", Vector = "V", Map = "M";
    }
}
