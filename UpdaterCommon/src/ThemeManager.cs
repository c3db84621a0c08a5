/*
 * Switches the application's colour theme by swapping the merged resource dictionary that holds
 * the theme XAML, and raises ThemeUpdated after each actual change. An explicit Dark or Light
 * choice is applied at once and stops tracking the OS setting. The System choice applies the theme
 * matching the OS dark-mode setting and stores a handler so later OS preference changes reapply
 * it. That handler is driven by SystemEvents.UserPreferenceChanged, subscribed once in the static
 * constructor. Every theme assignment happens on the dispatcher thread, either directly, blocking
 * or queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using Updater.Common.Enums;
using ELLEVIOUtils;

namespace Updater.Common
{
    public static class ThemeManager
    {
        #region Private fields

        /// <summary>
        /// Only Dark and Light have entries; System is diverted before any lookup, and any other
        /// value reaching a lookup throws KeyNotFoundException.
        /// </summary>
        private static IDictionary<Theme, Uri> _themeUriDictionary = new Dictionary<Theme, Uri>
        {
            { Theme.Dark, new Uri("pack://application:,,,/UpdaterUI;component/Resources/Themes/Dark.xaml", UriKind.Absolute) },
            { Theme.Light, new Uri("pack://application:,,,/UpdaterUI;component/Resources/Themes/Light.xaml", UriKind.Absolute) }
        };

        /// <summary>
        /// Non-null only while the System theme is selected; the preference-change handler does
        /// nothing otherwise.
        /// </summary>
        private static Action _themeChangedHandler = null;

        #endregion

        private static KeyValuePair<Theme, Uri> _currentTheme;
        public static KeyValuePair<Theme, Uri> CurrentTheme
        {
            get
            {
                return _currentTheme;
            }
            set
            {
                // The default pair has a null Uri, so the first assignment always goes through;
                // later ones with the same theme are ignored and raise no ThemeUpdated.
                if (_currentTheme.Value != null && _currentTheme.Key == value.Key)
                    return;

                _currentTheme = value;

                // The theme dictionary is recognised by "/Themes/" in its source path; reusing it
                // keeps a single theme dictionary in the merged list instead of stacking them.
                var existingResourceDict = Application.Current.Resources.MergedDictionaries
                    .FirstOrDefault(rd => rd.Source != null && rd.Source.ToString().Contains("/Themes/"));
                if (existingResourceDict is null)
                    Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = value.Value });
                else
                    existingResourceDict.Source = value.Value;

                ThemeUpdated?.Invoke(value);
            }
        }

        public static event Action<KeyValuePair<Theme, Uri>> ThemeUpdated;

        public static Uri CurrentThemeUri => CurrentTheme.Value;

        static ThemeManager()
        {
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += HandlePreferencesChanged;
        }

        public static void SetTheme(Theme theme, bool async = true)
        {
            if (theme == Theme.System)
            {
                RegisterSystemThemeHandler(async);
                return;
            }

            ResetSystemThemeHandler();

            // On the UI thread the theme is set directly whatever the async flag says, which
            // avoids a blocking Invoke onto the same thread.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                ApplyThemeDirect(theme);
                return;
            }

            if (async)
                ApplyThemeAsync(theme);
            else
                ApplyTheme(theme);
        }

        private static void ResetSystemThemeHandler()
        {
            _themeChangedHandler = null;
        }

        private static void RegisterSystemThemeHandler(bool async)
        {
            HandleSystemThemeChange(async);
            // Later OS changes always reapply asynchronously, so the thread raising the preference
            // event never waits on the dispatcher.
            _themeChangedHandler = () => HandleSystemThemeChange(async: true);
        }

        private static void HandleSystemThemeChange(bool async)
        {
            var theme = ThemeHelper.ShouldSystemUseDarkMode() ? Theme.Dark : Theme.Light;
            if (async)
                ApplyThemeAsync(theme);
            else
                ApplyTheme(theme);
        }

        private static void ApplyTheme(Theme theme)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentTheme = new KeyValuePair<Theme, Uri>(theme, _themeUriDictionary[theme]);
            });
        }

        private static void ApplyThemeAsync(Theme theme)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CurrentTheme = new KeyValuePair<Theme, Uri>(theme, _themeUriDictionary[theme]);
            });
        }

        private static void ApplyThemeDirect(Theme theme)
        {
            CurrentTheme = new KeyValuePair<Theme, Uri>(theme, _themeUriDictionary[theme]);
        }

        private static void HandlePreferencesChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            // Only these preference categories trigger a recheck of the OS dark-mode setting; all
            // others are ignored.
            if (e.Category is Microsoft.Win32.UserPreferenceCategory.VisualStyle ||
                e.Category is Microsoft.Win32.UserPreferenceCategory.Color ||
                e.Category is Microsoft.Win32.UserPreferenceCategory.Desktop ||
                e.Category is Microsoft.Win32.UserPreferenceCategory.General)
            {
                _themeChangedHandler?.Invoke();
            }
        }

    }
}
