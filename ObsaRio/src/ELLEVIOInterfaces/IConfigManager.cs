/*
 * Disposable holder of a ConfigurationModel, with a ConfigChanged event for listeners.
 */
using System;
using ObsaRio.ELLEVIOSettings;

namespace ObsaRio.ELLEVIOInterfaces
{
    public interface IConfigManager : IDisposable
    {
        ConfigurationModel Configuration { get; }

        event EventHandler<ConfigChangedEventArgs> ConfigChanged;
    }
}
