using System.Configuration;

namespace Updater.Properties
{
    /// <summary>
    /// The updater's stored user settings, one per ApplicationSettings property, with the same
    /// defaults, plus the flag that keeps the migration from an earlier version to one run.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("3")]
        public int LogLevel { get => (int)this[nameof(LogLevel)]; set => this[nameof(LogLevel)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool NotificationsEnabled { get => (bool)this[nameof(NotificationsEnabled)]; set => this[nameof(NotificationsEnabled)] = value; }

        [UserScopedSetting, DefaultSettingValue("System")]
        public string PreferredTheme { get => (string)this[nameof(PreferredTheme)]; set => this[nameof(PreferredTheme)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool RunOnStartup { get => (bool)this[nameof(RunOnStartup)]; set => this[nameof(RunOnStartup)] = value; }

        [UserScopedSetting, DefaultSettingValue("Weekly")]
        public string SoftwareUpdateCheckMode { get => (string)this[nameof(SoftwareUpdateCheckMode)]; set => this[nameof(SoftwareUpdateCheckMode)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public long SoftwareUpdateNextCheckDate { get => (long)this[nameof(SoftwareUpdateNextCheckDate)]; set => this[nameof(SoftwareUpdateNextCheckDate)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool BetaEnabled { get => (bool)this[nameof(BetaEnabled)]; set => this[nameof(BetaEnabled)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SettingsUpgraded { get => (bool)this[nameof(SettingsUpgraded)]; set => this[nameof(SettingsUpgraded)] = value; }
    }
}
