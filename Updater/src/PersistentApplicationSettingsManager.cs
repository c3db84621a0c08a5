/*
 * Loads the updater's stored user settings into an observable settings object, passes that object
 * to the shared update component, and writes each later change back to the persistent store. On
 * first access, the singleton constructor migrates settings from the earlier installed version,
 * then copies every stored value whose name the settings object knows. Only after loading does it
 * subscribe to change events, so each later property change flows through SaveApplicationSetting.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Windows;

using RenriVel;
using Updater.Common;
using Updater.Properties;

namespace Updater
{
    public class PersistentApplicationSettingsManager : DependencyObject
    {
        /// <summary>
        /// Backing field for Instance, filled on first access.
        /// </summary>
        protected static PersistentApplicationSettingsManager _Instance;

        public ApplicationSettings Settings
        {
            get { return (ApplicationSettings)GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }

        /// <summary>
        /// Registered as a dependency property so WPF bindings can target Settings.
        /// </summary>
        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register("Settings", typeof(ApplicationSettings), typeof(PersistentApplicationSettingsManager));

        public PersistentApplicationSettingsManager()
        {
            Settings = new ApplicationSettings();
            ReadApplicationSettings();
            // Subscribed after loading so the assignments made by ReadApplicationSettings do not
            // trigger saves.
            Settings.PropertyChanged += new Action<ApplicationSettingsChangedEventArgs>(HandleApplicationSettingsPropertyChanged);

            // the SDK has to be updated with the new user settings.
            GlobalApplicationSettingsManager.Instance.Settings = Settings;
        }

        private void HandleApplicationSettingsPropertyChanged(ApplicationSettingsChangedEventArgs e)
        {
            SaveApplicationSetting(e.Property.Name, e.NewValue);
        }

        /// <exception cref="NotImplementedException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public void SaveApplicationSetting(string name, object value)
        {
            LogWriter.Info(string.Format("ApplicationSettings changed, Name={0} Value={1}", name, value));
            // The lookup is by exact, case-sensitive name among the declared settings.
            var prop = Properties.Settings.Default.Properties.Cast<SettingsProperty>().FirstOrDefault(p => p.Name == name);

            // if the prop does not exist: exception
            if (prop == null)
                throw new System.NotImplementedException("Unknown ApplicationSetting Name=" + name);
            // if the type is not the same as the settings type: exception
            if (value == null ? prop.PropertyType.IsValueType : prop.PropertyType != value.GetType())
                throw new System.ArgumentException("Wrong data type for ApplicationSetting Name=" + name);

            // save setting
            Properties.Settings.Default[name] = value;
            // Save persists every setting, not only the one just changed.
            Properties.Settings.Default.Save();
        }

        private void ReadApplicationSettings()
        {
            // Migrating first makes the loop below read the upgraded values.
            TryMigratePreviousVersionSettings();

            foreach (SettingsPropertyValue value in Properties.Settings.Default.PropertyValues)
            {
                // Stored settings that ApplicationSettings does not declare are skipped.
                if (Settings.HasProperty(value.Name))
                {
                    LogWriter.Debug(string.Format("ApplicationSettings loaded, Name={0} Value={1}", value?.Name, value?.PropertyValue)); 
                    Settings[value.Name] = value.PropertyValue;
                }
            }
        }

        // https://stackoverflow.com/questions/3498561/net-applicationsettingsbase-should-i-use-settings-upgrade-every-time-i-load
        private void TryMigratePreviousVersionSettings()
        {
            // This flag keeps the upgrade to one run. If an exception comes before it is set, the
            // next startup tries again.
            if (!Properties.Settings.Default.SettingsUpgraded)
            {
                try
                {
                    LogWriter.Debug("Running application settings migration");
                    Properties.Settings.Default.Upgrade();
                    Properties.Settings.Default.SettingsUpgraded = true;
                    Properties.Settings.Default.Save();
                    LogWriter.Debug("Application settings migration successful");
                }
                catch (Exception e)
                {
                    // The failure is logged and swallowed, so startup continues with the current
                    // stored values.
                    LogWriter.Error("Caught exception during application settings migration");
                    LogWriter.Error(LogWriter.GetExceptionString(e));
                }
            }
        }

        /// <summary>
        /// The first access runs the constructor, including migration and loading.
        /// </summary>
        public static PersistentApplicationSettingsManager Instance => _Instance ?? (_Instance = new PersistentApplicationSettingsManager());
    }
}
