/*
 * Saves settings through the persistent manager and checks that they reach a user.config file
 * under local application data and load again in a fresh manager, and that unknown names and bad
 * values are refused.
 */
using System;
using System.IO;
using Updater;
using Xunit;

namespace Tests
{
    // WPF's property-changed callbacks do not run under Mono, so the tests call
    // SaveApplicationSetting, which the manager's change handler calls on Windows.
    public class SettingsManagerTests
    {
        [Fact]
        public void ASavedSettingIsWrittenToTheUserProfileAndReadBack()
        {
            var nextCheck = DateTime.Now.Ticks;
            new PersistentApplicationSettingsManager().SaveApplicationSetting("SoftwareUpdateNextCheckDate", nextCheck);

            var profile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Searches every user.config below the profile, and the current tick count ties the
            // match to this run.
            Assert.Contains(Directory.GetFiles(profile, "user.config", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains($"<value>{nextCheck}</value>"));
            Assert.Equal(nextCheck, new PersistentApplicationSettingsManager().Settings.SoftwareUpdateNextCheckDate);
        }

        [Fact]
        public void UnknownNamesAndWrongTypesAreRefused()
        {
            var manager = new PersistentApplicationSettingsManager();
            Assert.Throws<NotImplementedException>(() => manager.SaveApplicationSetting("NoSuchSetting", "x"));
            // LogLevel is expected to refuse both a long and a null with ArgumentException, while
            // an unknown name gives NotImplementedException.
            Assert.Throws<ArgumentException>(() => manager.SaveApplicationSetting("LogLevel", 3L));
            Assert.Throws<ArgumentException>(() => manager.SaveApplicationSetting("LogLevel", null));
            // A cleared text setting is saved.
            manager.SaveApplicationSetting("SoftwareUpdateCheckMode", null);
        }
    }
}
