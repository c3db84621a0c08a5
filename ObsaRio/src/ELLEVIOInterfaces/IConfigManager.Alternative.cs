using ObsaRio.ELLEVIOSettings;
using System;

namespace ObsaRio.ELLEVIOInterfaces
{
    /// <summary>
    /// Disposable holder of the SDK configuration; subscribers to ConfigChanged should detach
    /// before the manager is disposed.
    /// </summary>
    public interface IConfigManager : IDisposable
    {
        /// <summary>
        /// Gets SDK configuration.
        /// </summary>
        ConfigurationModel Configuration{ get; }

        /// <summary>
        /// Raised when configuration changed.
        /// </summary>
        event EventHandler<ConfigChangedEventArgs> ConfigChanged;
    }
}
