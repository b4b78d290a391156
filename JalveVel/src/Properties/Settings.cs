// The engine's user-scoped settings; ApplicationSettingsBase persists them in the user's user.config.
using System;
using System.Configuration;
using JalveVel.Reports.PostSimulation;

namespace JalveVel.Properties
{
    internal sealed class LoginSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so the shared Default can be read and written from
        /// several threads.
        /// </summary>
        public static LoginSettings Default { get; } = (LoginSettings)Synchronized(new LoginSettings());

        /// <summary>
        /// The string settings here default to empty rather than null, so a first run reads "".
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string AuthenticationPreference { get => (string)this[nameof(AuthenticationPreference)]; set => this[nameof(AuthenticationPreference)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SessionToken { get => (string)this[nameof(SessionToken)]; set => this[nameof(SessionToken)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastUserName { get => (string)this[nameof(LastUserName)]; set => this[nameof(LastUserName)] = value; }

        /// <summary>
        /// No default value is declared. A null read comes back as default(DateTime), which is
        /// DateTime.MinValue.
        /// </summary>
        [UserScopedSetting]
        public DateTime LastLoginDate { get => (DateTime)(this[nameof(LastLoginDate)] ?? default(DateTime)); set => this[nameof(LastLoginDate)] = value; }
    }

    internal sealed class DataProviderSettings : ApplicationSettingsBase
    {
        public static DataProviderSettings Default { get; } = (DataProviderSettings)Synchronized(new DataProviderSettings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string DataProvidersXml { get => (string)this[nameof(DataProvidersXml)]; set => this[nameof(DataProvidersXml)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string FavoritesJson { get => (string)this[nameof(FavoritesJson)]; set => this[nameof(FavoritesJson)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SymbolListCategoryOrderJson { get => (string)this[nameof(SymbolListCategoryOrderJson)]; set => this[nameof(SymbolListCategoryOrderJson)] = value; }
    }

    internal sealed class IntradayDataProviderSettings : ApplicationSettingsBase
    {
        public static IntradayDataProviderSettings Default { get; } = (IntradayDataProviderSettings)Synchronized(new IntradayDataProviderSettings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string IntradayDataProvidersXML { get => (string)this[nameof(IntradayDataProvidersXML)]; set => this[nameof(IntradayDataProvidersXML)] = value; }
    }

    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Both counters default to 0, so with nothing saved the usage count and the free-use limit
        /// both read as 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int AITemplateUsageCount { get => (int)this[nameof(AITemplateUsageCount)]; set => this[nameof(AITemplateUsageCount)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int AITemplateMaxFreeUses { get => (int)this[nameof(AITemplateMaxFreeUses)]; set => this[nameof(AITemplateMaxFreeUses)] = value; }
    }

    internal sealed class TradeSimulationSettings : ApplicationSettingsBase
    {
        public static TradeSimulationSettings Default { get; } = (TradeSimulationSettings)Synchronized(new TradeSimulationSettings());

        /// <summary>
        /// This setting is stored as a string, so the list type must convert to and from a string
        /// to persist. It declares no default value.
        /// </summary>
        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.String)]
        public PostSimulationStepConfigList PostSimulationSteps { get => (PostSimulationStepConfigList)this[nameof(PostSimulationSteps)]; set => this[nameof(PostSimulationSteps)] = value; }
    }
}
