// Stand-in for the outside promotion-requirement extensions (Privobex.Extensibility.PromotionRequirements): the contract and one plain requirement comparing a stored configuration value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Serialization;

namespace Privobex.Extensibility.PromotionRequirements
{
    public enum PromotionRequirementState
    {
        Pending,
        Passed,
        Failed
    }

    public sealed class PromotionRequirementStatus
    {
        public PromotionRequirementStatus(PromotionRequirementState state, string description = null)
        {
            this.State = state;
            this.Description = description;
        }

        public PromotionRequirementState State { get; }
        public string Description { get; }

        public override string ToString() => string.IsNullOrEmpty(this.Description) ? this.State.ToString() : this.State + " (" + this.Description + ")";
    }

    /// <summary>The build and stage a requirement is checked for.</summary>
    public sealed class PromotionContext
    {
        public PromotionContext(int applicationId, string releaseNumber, string buildNumber, string pipelineStageName, ISet<int> environmentIds)
        {
            this.BuildNumber = buildNumber;
        }

        public string BuildNumber { get; }
    }

    public abstract class PromotionRequirement
    {
        public abstract string GetDescription();
        public abstract Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context);
    }

    /// <summary>
    /// Plain requirement: passes when the stored configuration value <see cref="SettingName"/> (a key of the store's
    /// configuration table, e.g. "Service.Name") equals <see cref="ExpectedValue"/> (ordinal, ignoring case);
    /// otherwise it fails, saying what was found.
    /// </summary>
    public sealed class ConfigurationValueRequirement : PromotionRequirement
    {
        [Persistent]
        public string SettingName { get; set; }
        [Persistent]
        public string ExpectedValue { get; set; }

        public override string GetDescription() => $"Configuration value {this.SettingName} is \"{this.ExpectedValue}\"";

        public override Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
        {
            if (string.IsNullOrWhiteSpace(this.SettingName))
                throw new InvalidOperationException("The requirement has no SettingName.");

            var actual = ReadSetting(this.SettingName);
            if (actual == null)
                return Task.FromResult(new PromotionRequirementStatus(PromotionRequirementState.Failed, $"Configuration value {this.SettingName} is not set."));
            if (!string.Equals(actual, this.ExpectedValue ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(new PromotionRequirementStatus(PromotionRequirementState.Failed, $"Configuration value {this.SettingName} is \"{actual}\", not \"{this.ExpectedValue}\"."));

            return Task.FromResult(new PromotionRequirementStatus(PromotionRequirementState.Passed, this.GetDescription()));
        }

        private static string ReadSetting(string name) => DB.Configuration_GetValues().FirstOrDefault(v => string.Equals(v.Key_Name, name, StringComparison.OrdinalIgnoreCase))?.Value_Text;
    }
}
