/*
 * Long-lived data service contract exposing Run and Stop, a DatabaseUpdated event, and
 * RefreshConfigAsync, which reports through a callback tagged with a ulong context that
 * CancelAsyncCallback also takes. Read-only properties give the current settings, operating
 * systems and device models.
 */
using System;
using VelreRia;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOServerInteraction;

namespace ObsaRio.ELLEVIOInterfaces
{
    public interface IDataService : IDisposable
    {
        event EventHandler<DatabaseUpdatedEventArgs> DatabaseUpdated;

        void Run();

        void Stop();

        GeneralOperationResult RefreshConfigAsync(RefreshConfigCallback callback, ulong context);

        GeneralOperationResult CancelAsyncCallback(UInt64 context);

        GeneralOperationResult CeaseActivity();

        /// <summary>
        /// Three string getters for the BP button configuration's name, description and link.
        /// </summary>
        String GetBPButtonConfigurationName();
        String GetBPButtonConfigurationDescription();
        String GetBPButtonConfigurationLink();

        /// <summary>
        /// Gets the current application settings.
        /// </summary>
        ApplicationSettings CurrentApplicationSettings { get; }

        /// <summary>
        /// Current operating system     OS
        /// </summary>
        OS CurrentOperatingSystem { get; }

        /// <summary>
        /// OSses     OS[]
        /// </summary>
        OS[] OperatingSystems { get; }

        /// <summary>
        /// Devices   DeviceModel[]
        /// </summary>
        DeviceModel[] DeviceModels { get; }
    }
}
