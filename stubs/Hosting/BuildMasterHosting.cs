// Stand-in for the outside application core the service host starts (Privobex.BuildMaster.*): control-channel messages, Loupe switch, the error messenger, SDK start-up calls and the user-directory types.
using System;
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Messaging;

namespace Privobex.BuildMaster.Messaging
{
    public sealed class ReapplyConfigurationMessage : ServiceMessageBase
    {
    }

    public sealed class RunExecuterMessage : ServiceMessageBase
    {
        /// <summary>The display name of the task runner to run.</summary>
        public string Name { get; set; }
    }

    public sealed class EnableServiceLoggingMessage : ServiceMessageBase
    {
    }

    public sealed class GetExecutionStatusMessage : ServiceMessageBase
    {
        public int ExecutionId { get; set; }
    }

    public sealed class GetExecuterStatusMessage : ServiceMessageBase
    {
    }

    public sealed class RecheckDatabaseConnectionMessage : ServiceMessageBase
    {
    }

    public sealed class RunPromotionRequirementVerifierExecuterMessage : ServiceMessageBase
    {
        public int BuildId { get; set; }
    }

    public sealed class RunIssueSourceExecutionMessage : ServiceMessageBase
    {
        public int IssueSourceId { get; set; }
        public int? ApplicationId { get; set; }
        public int? ReleaseId { get; set; }
    }

    public sealed class RunRepositoryMonitorMessage : ServiceMessageBase
    {
        public int Id { get; set; }
    }

    public sealed class RestartServiceMessage : ServiceMessageBase
    {
    }

    public sealed class DatabaseOkMessage : ServiceMessageBase
    {
    }

    public sealed class DatabaseConnectionErrorMessage : ServiceMessageBase
    {
        public DatabaseConnectionErrorMessage(string message) => this.Message = message;

        public string Message { get; }
    }

    public sealed class ServiceLogMessage : ServiceMessageBase
    {
        public ServiceLogMessage(MessageLevel level, string message)
        {
            this.Level = level;
            this.Message = message;
        }

        public MessageLevel Level { get; }
        public string Message { get; }
    }
}

namespace Privobex.BuildMaster.Diagnostics
{
    /// <summary>The usage-statistics switch; while enabled nothing is sent anywhere (the Loupe stand-in records nothing).</summary>
    public static class Loupe
    {
        public static bool Enabled { get; private set; }

        public static void Enable(string product, string application, Version version) => Enabled = true;

        public static void Shutdown() => Enabled = false;
    }

    /// <summary>Records warnings and errors of the service's log: each is written with its time and category to the standard error stream.</summary>
    public sealed class DatabaseErrorMessenger : IMessenger
    {
        public void Initialize()
        {
        }

        public void Message(IMessage message)
        {
            if (message == null || message.Level < MessageLevel.Warning)
                return;
            var category = (message as LogMessageEventArgs)?.Category;
            Console.Error.WriteLine("{0:u} {1}{2}: {3}", DateTime.UtcNow, message.Level, string.IsNullOrEmpty(category) ? "" : " [" + category + "]", message.Message);
        }

        public void Terminate()
        {
        }
    }

    /// <summary>What a log written for a subtask or listener refers to.</summary>
    public interface IBuildMasterLogContext
    {
        int? RequirementId { get; }
        int? ProviderId { get; }
        int? ScheduleId { get; }
        int? EventListenerId { get; }
        bool DisplayHeaderNotification { get; }
    }
}

namespace Privobex.BuildMaster
{
    /// <summary>Start-up of the extension SDK's settings; the stand-in has nothing to set up.</summary>
    public static class BuildMasterSdkConfig
    {
        public static void Initialize()
        {
        }
    }
}

namespace Privobex.BuildMaster.PlanExecuter
{
    /// <summary>Start-up of the plan validator; the stand-in has nothing to set up.</summary>
    public static class GlobalBuildMasterPlanValidator
    {
        public static void Initialize()
        {
        }
    }
}

namespace Privobex.Extensibility.UserDirectories
{
    /// <summary>A source of users and groups; stored as persisted-object XML in the user directories table.</summary>
    public abstract class UserDirectory
    {
        /// <summary>The id of the stored row the directory was read from (not persisted).</summary>
        public int UserDirectory_Id { get; set; }
    }
}

namespace Privobex.BuildMaster.Web.Security.UserDirectories
{
    [DisplayName("Built-In")]
    public sealed class BuiltInDirectory : Privobex.Extensibility.UserDirectories.UserDirectory
    {
    }
}

namespace Privobex.BuildMaster.Extensibility.UserDirectories
{
    [DisplayName("LDAP")]
    public sealed class LdapDirectory : Privobex.Extensibility.UserDirectories.UserDirectory
    {
    }

    [DisplayName("Active Directory (Multi-Domain)")]
    public sealed class MultiDomainActiveDirectory : Privobex.Extensibility.UserDirectories.UserDirectory
    {
    }
}
