/*
 * Holds the SDK settings in one lazily created ConfigManager instance. Only OfflineModeEnabled
 * reports changes: its setter raises the model's internal Changed event, which the manager's
 * constructor turns into ConfigChanged with a one-element list holding the setting's name. The
 * other properties change without any event.
 */
using System;
using System.Collections.Generic;
using ObsaRio.ELLEVIOInterfaces;

namespace ObsaRio.ELLEVIOSettings
{
    /// <summary>
    /// The SDK's settings, read by the data, notification and device services. A changed value
    /// raises the manager's ConfigChanged with the name of the setting.
    /// </summary>
    public class ConfigurationModel
    {
        private bool _OfflineModeEnabled;

        internal event Action<string> Changed;

        public bool OfflineModeEnabled
        {
            get => _OfflineModeEnabled;
            set
            {
                // Assigning the current value returns early, so subscribers hear only real
                // changes.
                if (_OfflineModeEnabled == value) return;
                _OfflineModeEnabled = value;
                Changed?.Invoke(nameof(OfflineModeEnabled));
            }
        }

        /// <summary>
        /// One hour by default: 60 × 60 × 1000 = 3,600,000 ms.
        /// </summary>
        public int DatabaseCheckIntervalMS { get; set; } = 60 * 60 * 1000;

        public int NotificationsCheckIntervalMS { get; set; } = 60 * 60 * 1000;

        /// <summary>Comma-separated USB vendor IDs (decimal) of the supported devices.</summary>
        public string ElbeTecVendorIDs { get; set; } = "1234";

        /// <summary>Comma-separated "productId:name" pairs.</summary>
        public string ElbeTecProductNames { get; set; } = string.Empty;
    }

    public class ConfigChangedEventArgs : EventArgs
    {
        public ConfigChangedEventArgs(IList<string> changedParameters)
        {
            ChangedParameters = changedParameters;
        }

        public IList<string> ChangedParameters { get; }
    }

    public class ConfigManager : IConfigManager
    {
        /// <summary>
        /// Lazy builds the single instance on first access to Instance, thread-safely by default.
        /// </summary>
        private static readonly Lazy<ConfigManager> _Instance = new Lazy<ConfigManager>(() => new ConfigManager());

        public static ConfigManager Instance => _Instance.Value;

        private ConfigManager()
        {
            Configuration.Changed += name => ConfigChanged?.Invoke(this, new ConfigChangedEventArgs(new[] { name }));
        }

        public ConfigurationModel Configuration { get; } = new ConfigurationModel();

        public event EventHandler<ConfigChangedEventArgs> ConfigChanged;

        public void Dispose()
        {
            // Only ConfigChanged subscribers are dropped; the model's Changed handler stays
            // attached, so later changes raise into no subscribers.
            ConfigChanged = null;
        }
    }
}
