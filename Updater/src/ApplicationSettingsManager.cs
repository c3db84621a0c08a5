/*
 * Keeps an ApplicationSettings object in step with the user settings stored by
 * Properties.Settings. The constructor copies each stored value into a new ApplicationSettings,
 * then subscribes to its change event, so every later change is checked and written back and
 * saved. The same object is also handed to GlobalApplicationSettingsManager. Instance creates one
 * manager lazily on first access.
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
    /// <summary>
    /// Saves and reads ApplicationSettings to and from the standard User Profile.
    /// </summary>
    public class ApplicationSettingsManager : DependencyObject
    {
        public ApplicationSettingsManager()
        {
            Settings = new ApplicationSettings();
            
            // also loads settings from profile if available
            ReadApplicationSettings();

            // Subscribed only after loading, so values just read from the profile are not written
            // straight back.
            Settings.PropertyChanged += HandleApplicationSettingsPropertyChanged;

            GlobalApplicationSettingsManager.Instance.Settings = Settings;
        }

        private void HandleApplicationSettingsPropertyChanged(ApplicationSettingsChangedEventArgs e)
        {
            SaveApplicationSetting(e.Property.Name, e.NewValue);
        }

        public void SaveApplicationSetting(string name, object value)
        {
            LogWriter.Info($"ApplicationSettings changed, Name={name} Value={value}");

            // Name matching is exact and case-sensitive against the declared settings; an unknown
            // name throws rather than creating a new setting.
            var setting = Properties.Settings.Default.Properties.Cast<SettingsProperty>().FirstOrDefault(prop => prop.Name == name);

            if (setting == null)
                throw new NotImplementedException("Unknown ApplicationSetting Name=" + name);

            // Types must match exactly, so a subclass or an int for a long setting is rejected. A
            // null value is accepted only for a reference-type setting.
            if (value == null ? setting.PropertyType.IsValueType : setting.PropertyType != value.GetType())
                throw new ArgumentException("Wrong data type for ApplicationSetting Name=" + name);

            Properties.Settings.Default[name] = value;
            // Saves after every single change, so each property change costs a full write of the
            // settings.
            Properties.Settings.Default.Save();
        }

        private void ReadApplicationSettings()
        {
            foreach (SettingsPropertyValue prop in Properties.Settings.Default.PropertyValues)
            {
                LogWriter.Debug($"ApplicationSettings loaded, Name={prop?.Name} Value={prop?.PropertyValue}");

                // Copies each stored value into the entry of the same name in Settings.
                Settings[prop.Name] = prop.PropertyValue;
            }
        }

        /// <summary>
        /// Registers Settings as a dependency property, so WPF bindings can read the settings
        /// object.
        /// </summary>
        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register("Settings", typeof (ApplicationSettings), typeof (ApplicationSettingsManager));

        protected static ApplicationSettingsManager _Instance;
        public static ApplicationSettingsManager Instance
        {
            get
            {
                // The first access runs the constructor, which loads the profile and replaces the
                // global Settings object.
                if (_Instance == null)
                    _Instance = new ApplicationSettingsManager();

                return _Instance;
            }
        }

        public ApplicationSettings Settings
        {
            get { return (ApplicationSettings) GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }
    }
}
