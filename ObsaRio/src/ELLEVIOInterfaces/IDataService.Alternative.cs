using VelreRia;
using System;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOServerInteraction;

namespace ObsaRio.ELLEVIOInterfaces
{
    /// <summary>
    /// Defines prototype for DataService component.
    /// </summary>
    public interface IDataService : IDisposable
    {
        #region Methods

        /// <summary>
        /// Starts (or resumes) data service work.
        /// Data service will start downloading (if needed). Demanded file for downloading will be changed depending on the SDK application running. 
        /// </summary>
        void Run();

        /// <summary>
        /// Pauses data service work.
        /// </summary>
        void Stop();
        #endregion
        #region Asynchronous methods

        /// <summary>
        /// Forces re-initialization of data-base information asynchronously.
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="context"></param>
        GeneralOperationResult RefreshConfigAsync(RefreshConfigCallback callback, ulong context);

        /// <summary>
        /// Cancels execution of any callback associated with the context.
        /// </summary>
        /// <param name="context">Async method context.</param>
        GeneralOperationResult CancelAsyncCallback(ulong context);
        /// <summary>
        /// Stops any ongoing data service activities, such as database downloading, reconfiguration, logging etc.
        /// </summary>
        GeneralOperationResult CeaseActivity();
        #endregion
        #region Properties

        /// <summary>
        /// Returns a string which identifies an application using (i.e. directory with SDK DB will have the name of the returned string).
        /// </summary>
        /// <returns>Application identifier that uses DataService component.</returns>
        string GetBPButtonConfigurationName();
        /// <summary>
        /// Returns the description for the Application using ObsaRio component.
        /// </summary>
        /// <returns>Configuration description.</returns>
        string GetBPButtonConfigurationDescription();
        /// <summary>
        /// Returns the link that should be used to download the 
        /// configuration file when working in offline mode.
        /// </summary>
        /// <returns>Download configuration file link.</returns>
        string GetBPButtonConfigurationLink();

        /// <summary>
        /// Gets values to make this class configurable as special UI application wrapped to a DataService.
        /// </summary>
        ApplicationSettings CurrentApplicationSettings { get; }
        /// <summary>
        /// Gets current operating system defined by OperatingSystemBuilder wrapped in this class.
        /// </summary>
        OS CurrentOperatingSystem { get; }
        /// <summary>
        /// Get the list of all available operating systems.
        /// </summary>
        OS[] OperatingSystems { get; }
        /// <summary>
        /// Gets the list of all available device models.
        /// </summary>
        DeviceModel[] DeviceModels { get; }
        #endregion
        #region Events

        /// <summary>
        /// Notifies client for successfully updated database.. 
        /// </summary>
        event EventHandler<DatabaseUpdatedEventArgs> DatabaseUpdated;
        #endregion
    }
}
