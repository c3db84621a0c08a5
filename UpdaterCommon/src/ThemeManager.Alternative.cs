/*
 * Switches the WPF application's theme by pointing a merged ResourceDictionary at a Dark or Light
 * XAML pack URI. Every apply path ends by assigning CurrentTheme, whose setter swaps the
 * dictionary Source and raises ThemeUpdated, so it must run on the UI thread. SetTheme with
 * Theme.System applies the OS preference immediately and stores a handler. The static constructor
 * subscribes once to SystemEvents.UserPreferenceChanged, which reruns that handler. Choosing Dark
 * or Light clears the handler, so later OS changes are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using static ELLEVIOUtils.ThemeHelper;

namespace Updater.Common
{
    public static class ThemeManager
    {
        #region Public properties

        /// <summary>
        /// Only Dark and Light have entries. The apply methods index this directly, so passing
        /// Theme.System to them would throw KeyNotFoundException; SetTheme resolves System before
        /// any lookup.
        /// </summary>
        private static IDictionary<Enums.Theme, Uri> _themeUriDictionary = new Dictionary<Enums.Theme, Uri> {
    { Enums.Theme.Dark, new Uri("pack://application:,,,/UpdaterUI;component/Resources/Themes/Dark.xaml", UriKind.Absolute) },
    { Enums.Theme.Light, new Uri("pack://application:,,,/UpdaterUI;component/Resources/Themes/Light.xaml", UriKind.Absolute) }
};

        /// <summary>
        /// Stores the pair and then finds the first merged dictionary whose Source contains
        /// "/Themes/". If there is none it adds a new one, as on first use; otherwise it repoints
        /// the existing one. Assigning the same theme again still reloads it and raises the event.
        /// </summary>
        public static KeyValuePair<Enums.Theme, Uri> CurrentTheme
        {
            get => _currentTheme;
            set
            {
                _currentTheme = value;
                var current = Application
                    .Current
                    .Resources
                    .MergedDictionaries
                    .FirstOrDefault(rd => rd.Source != null && rd.Source.ToString().Contains("/Themes/"));
                if (current == null)
                {
                    Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = value.Value });
                }
                else
                {
                    current.Source = value.Value;
                }
                ThemeUpdated?.Invoke(value);
            }
        }

        /// <summary>
        /// Reflects only the stored value, so before the first assignment it reports the initial
        /// entry, even though no dictionary has been merged yet.
        /// </summary>
        public static Uri CurrentThemeUri => CurrentTheme.Value;

        /// <summary>
        /// Raised synchronously by the setter on the UI thread, after the resources have already
        /// changed.
        /// </summary>
        public static event Action<KeyValuePair<Enums.Theme, Uri>> ThemeUpdated;

        #endregion

        #region Private members

        /// <summary>
        /// Non-null only while following the system theme; HandlePreferencesChanged checks it to
        /// decide whether to react.
        /// </summary>
        private static Action _themeChangedHandler = null;
        /// <summary>
        /// Static field initializers run in textual order, so this must stay below
        /// _themeUriDictionary; otherwise First would run on a null dictionary. Only the field is
        /// set, and no resources change until the setter runs.
        /// </summary>
        private static KeyValuePair<Enums.Theme, Uri> _currentTheme = _themeUriDictionary.First();
        #endregion

        static ThemeManager()
        {
            // Runs once, on first use of the class; the subscription persists, and ignores events
            // unless a System handler is stored.
            SystemEvents.UserPreferenceChanged += new UserPreferenceChangedEventHandler(HandlePreferencesChanged);
        }

        /// <summary>
        /// Sets app theme.
        /// </summary>
        /// <param name="theme">The theme to set.</param>
        /// <param name="async">Applies the theme asynchronously. Ignored if called from an invalid thread with no dispatcher.</param>
        public static void SetTheme(Enums.Theme theme, bool async = true)
        {
            // The System path always applies asynchronously, whatever async says and whichever
            // thread calls.
            if (theme == Enums.Theme.System)
            {
                RegisterSystemThemeHandler();
            }
            else
            {
                ResetSystemThemeHandler();
                // On the UI thread the theme is applied synchronously, even when async is true.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    ApplyThemeDirect(theme);
                }
                else
                {
                    if (async)
                    {
                        ApplyThemeAsync(theme);
                    }
                    else
                    {
                        ApplyTheme(theme);
                    }
                }
            }
        }

        private static void ResetSystemThemeHandler()
        {
            _themeChangedHandler = null;
        }

        private static void RegisterSystemThemeHandler() 
        { 
            // immediatelly apply so we don't need to wait for the first theme change
            HandleSystemThemeChange();
            _themeChangedHandler = HandleSystemThemeChange;
        }

        private static void HandleSystemThemeChange()
        {
            // ShouldSystemUseDarkMode comes from the statically imported ThemeHelper; true selects
            // Dark, anything else Light.
            ApplyThemeAsync(ShouldSystemUseDarkMode() ? Enums.Theme.Dark : Enums.Theme.Light);
        }

        /// <summary>
        /// Blocks the calling thread until the UI thread has applied the theme.
        /// </summary>
        private static void ApplyTheme(Enums.Theme theme)
        {
            // apply in dispatcher thread to ensure ui thread access
            Application.Current.Dispatcher.Invoke(()=> {
                CurrentTheme = new KeyValuePair<Enums.Theme, Uri>(theme, _themeUriDictionary[theme]);
            });
        }

        /// <summary>
        /// Returns before the theme is applied; CurrentTheme still holds the old value until the
        /// dispatcher runs the queued work.
        /// </summary>
        private static void ApplyThemeAsync(Enums.Theme theme)
        {
            // apply in dispatcher thread to ensure ui thread access
            Application.Current.Dispatcher.InvokeAsync(() => {
                CurrentTheme = new KeyValuePair<Enums.Theme, Uri>(theme, _themeUriDictionary[theme]);
            });
        }

        /// <summary>
        /// Touches the resources on the current thread, so the caller must already be on the UI
        /// thread.
        /// </summary>
        private static void ApplyThemeDirect(Enums.Theme theme)
        {
            CurrentTheme = new KeyValuePair<Enums.Theme, Uri>(theme, _themeUriDictionary[theme]);
        }

        private static void HandlePreferencesChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // Only these four categories can signal a theme or colour change; other preference
            // events are ignored.
            if (e.Category == UserPreferenceCategory.VisualStyle
                 || e.Category == UserPreferenceCategory.Color
                 || e.Category == UserPreferenceCategory.Desktop
                 || e.Category == UserPreferenceCategory.General)
            {
                // Does nothing while an explicit Dark or Light theme is set, because the handler
                // is then null.
                _themeChangedHandler?.Invoke();
            }
        }
    }
}
