/*
 * Holds the application's user settings as WPF dependency properties and lets other code veto or
 * observe each change. A write first passes through the coerce callback, which raises
 * BeforePropertyChanged, where a handler can cancel and keep the old value. Only a value that
 * actually changes reaches the changed callback, which raises PropertyChanged unless the current
 * async flow asked for silent mode through InvokeContext. The string indexer reaches the same
 * properties by name through reflection, so its writes raise the same events. As a
 * DependencyObject, an instance must be read and written on the thread that created it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using ObsaRio;
using ELLEVIOUtils;
using Version = ELLEVIOUtils.Version;

namespace Updater.Common
{
    public class ApplicationSettings : DependencyObject
    {
        /// <summary>
        /// Every setting registers the same pair of callbacks. The coerce lambda captures its own
        /// property field, so HandleCoerceValue knows which current value to read. A new setting
        /// has to follow this pattern to raise the events.
        /// </summary>
        public static readonly DependencyProperty LogLevelProperty = DependencyProperty.Register(
            nameof(LogLevel),
            typeof(int),
            typeof(ApplicationSettings),
            new PropertyMetadata(3, HandlePropertyChanged, (d, v) => HandleCoerceValue(d, LogLevelProperty, v)));

        public int LogLevel
        {
            get => (int)GetValue(LogLevelProperty);
            set => SetValue(LogLevelProperty, value);
        }

        public static readonly DependencyProperty NotificationsEnabledProperty = DependencyProperty.Register(
            nameof(NotificationsEnabled),
            typeof(bool),
            typeof(ApplicationSettings),
            new PropertyMetadata(true, HandlePropertyChanged, (d, v) => HandleCoerceValue(d, NotificationsEnabledProperty, v)));
        public bool NotificationsEnabled
        {
            get => (bool)GetValue(NotificationsEnabledProperty);
            set => SetValue(NotificationsEnabledProperty, value);
        }

        public static readonly DependencyProperty PreferredThemeProperty = DependencyProperty.Register(
            nameof(PreferredTheme),
            typeof(string),
            typeof(ApplicationSettings),
            new PropertyMetadata("System", HandlePropertyChanged, (d, v) => HandleCoerceValue(d, PreferredThemeProperty, v)));

        public string PreferredTheme
        {
            get => (string)GetValue(PreferredThemeProperty);
            set => SetValue(PreferredThemeProperty, value);
        }

        public static readonly DependencyProperty RunOnStartupProperty = DependencyProperty.Register(
            nameof(RunOnStartup),
            typeof(bool),
            typeof(ApplicationSettings),
            new PropertyMetadata(true, HandlePropertyChanged, (d, v) => HandleCoerceValue(d, RunOnStartupProperty, v)));
        public bool RunOnStartup
        {
            get => (bool)GetValue(RunOnStartupProperty);
            set => SetValue(RunOnStartupProperty, value);
        }

        public static readonly DependencyProperty SoftwareUpdateCheckModeProperty = DependencyProperty.Register(
            nameof(SoftwareUpdateCheckMode),
            typeof(string),
            typeof(ApplicationSettings),
            new PropertyMetadata("Weekly", HandlePropertyChanged, (d, v) => HandleCoerceValue(d, SoftwareUpdateCheckModeProperty, v)));
        public string SoftwareUpdateCheckMode
        {
            get => (string)GetValue(SoftwareUpdateCheckModeProperty);
            set => SetValue(SoftwareUpdateCheckModeProperty, value);
        }

        public static readonly DependencyProperty SoftwareUpdateNextCheckDateProperty = DependencyProperty.Register(
            nameof(SoftwareUpdateNextCheckDate),
            typeof(long),
            typeof(ApplicationSettings),
            new PropertyMetadata(0L, HandlePropertyChanged, (d, v) => HandleCoerceValue(d, SoftwareUpdateNextCheckDateProperty, v)));
        public long SoftwareUpdateNextCheckDate
        {
            get => (long)GetValue(SoftwareUpdateNextCheckDateProperty);
            set => SetValue(SoftwareUpdateNextCheckDateProperty, value);
        }

        public static readonly DependencyProperty BetaEnabledProperty = DependencyProperty.Register(
            nameof(BetaEnabled),
            typeof(bool),
            typeof(ApplicationSettings),
            new PropertyMetadata(false, HandlePropertyChanged, (d, v) => HandleCoerceValue(d, BetaEnabledProperty, v)));
        public bool BetaEnabled
        {
            get => (bool)GetValue(BetaEnabledProperty);
            set => SetValue(BetaEnabledProperty, value);
        }

        /// <summary>
        /// Explicit event, which triggers before "property changed"
        /// Gives ability to cancel the property change operation
        /// </summary>
        public event Action<ApplicationSettingsChangedEventArgs> BeforePropertyChanged;
        public event Action<ApplicationSettingsChangedEventArgs> PropertyChanged;

        /// <summary>
        /// Filled once in the constructor and never changed afterwards. Keys are case-sensitive CLR
        /// property names.
        /// </summary>
        private readonly Dictionary<string, PropertyInfo> _properties;

        public Version GetApplicationVersion()
        {
            // Falls back to "0.0.0" when there is no entry assembly or it carries no version.
            return new Version(Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0");
        }

        public Version GetSdkVersion()
        {
            ELLEVIOUpdaterApi.GetSDKVersion(out string sdkVersion);
            return new Version(sdkVersion);
        }

        public string GetApplicationName()
        {
            return ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyTitleAttribute))).Title;
        }

        public string GetLoggingPath()
        {
            // The path is relative, so the log ends up under the process's current working
            // directory. For a title of Updater it is logs\Updater.log on Windows.
            return Path.Combine("logs", $"{GetApplicationName()}.log");
        }

        public ApplicationSettings()
        {
            _properties = new Dictionary<string, PropertyInfo>();

            var type = GetType();
            // Reflection over the runtime type picks up the settings above, any public instance
            // properties of a subclass, the inherited Dispatcher, DependencyObjectType and
            // IsSealed, and the indexer itself under the name Item. HasProperty and the indexer
            // therefore accept those names too.
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in properties)
            {
                _properties[prop.Name] = prop;
            }
        }

        private static void HandlePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Silence is read from the AsyncLocal context, so it applies only to the flow that set
            // it. The stored value still changes and BeforePropertyChanged has already run; only
            // PropertyChanged is skipped.
            if (InvokeContext.Current?.RequestedModes.HasFlag(ExecutionMode.Silent) ?? false)
            {
                return;
            }

            if (d is ApplicationSettings settings)
            {
                settings.PropertyChanged?.Invoke(new ApplicationSettingsChangedEventArgs(e));
            }
        }

        /// <summary>
        /// Runs centralized validation operation
        /// </summary>
        /// <param name="d"></param>
        /// <param name="property"></param>
        /// <param name="baseValue"></param>
        private static object HandleCoerceValue(DependencyObject d, DependencyProperty property, object baseValue)
        {
            var settings = d as ApplicationSettings;

            // Coercion runs before the new value is stored, so GetValue still returns the current
            // value here. Returning that value on cancel leaves the effective value unchanged, so
            // WPF calls no changed callback and PropertyChanged does not fire.
            var oldValue = d.GetValue(property);
            var changeArgs = new ApplicationSettingsChangedEventArgs(property, oldValue, baseValue);
            settings?.BeforePropertyChanged?.Invoke(changeArgs);

            if (changeArgs.Cancelled)
            {
                return oldValue; // Same value, no change
            }

            return baseValue; // Valid new value
        }

        public object this[string propertyName]
        {
            get
            {
                if (_properties.TryGetValue(propertyName, out var property))
                {
                    return property.GetValue(this); // Get property value
                }
                else
                {
                    throw new ArgumentException($"Property '{propertyName}' does not exist.");
                }
            }
            set
            {
                if (_properties.TryGetValue(propertyName, out var property))
                {
                    // Null is passed straight through. Any other value's runtime type must be
                    // assignable to the property type, with no numeric widening. For example,
                    // settings["SoftwareUpdateNextCheckDate"] = 5 throws because a boxed Int32 is
                    // not a long, while 5L is accepted.
                    if (value == null || property.PropertyType.IsAssignableFrom(value.GetType()))
                    {
                        property.SetValue(this, value);
                    }
                    else
                    {
                        throw new ArgumentException($"Value type '{value.GetType()}' is not assignable to property '{propertyName}' of type '{property.PropertyType}'.");
                    }
                }
                else
                {
                    throw new ArgumentException($"Property '{propertyName}' does not exist.");
                }
            }
        }

        /// <summary>
        /// Lets callers test a name first, since both indexer accessors throw ArgumentException for
        /// unknown names.
        /// </summary>
        public bool HasProperty(string propertyName)
        {
            return _properties.ContainsKey(propertyName);
        }
    }
}
