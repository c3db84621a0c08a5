using System;
using System.Threading;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOServerInteraction;

namespace ObsaRio.ELLEVIOInterfaces
{
    /// <summary>
    /// Defines prototype for DataService component.
    /// </summary>
    public interface IDataServerService : IDisposable
    {
        #region Synchronous methods

        /// <summary>
        /// Sets server type - Production or Beta.
        /// </summary>
        /// <param name="serverType">Server Type</param>
        GeneralOperationResult SetServerType(ServerType serverType);

        /// <summary>
        /// Tests connection with the server.
        /// </summary>
        /// <param name="token">CancellationToken</param>
        /// <param name="isSilent">True to run silently, without displaying any error messages to the user.</param>
        DataServerOperationResult TestServerConnection(CancellationToken? token=null, bool isSilent = true);

        #endregion

        #region Asynchronous methods

        // Methods used for main operation with the server if user want to do it manually.
        // Methods closely tight to the server .wsdl file.

        /// <summary>
        /// Tests connection with the server asynchronously.
        /// </summary>
        /// <param name="callback">Callback invoked on test server completion.</param>
        /// <param name="context">Async method context.</param>
        /// <param name="isSilent">True to run silently, without displaying any error messages to the user.</param>
        GeneralOperationResult TestServerConnectionAsync(TestServerAccessCallback callback, ulong context, bool isSilent = true);
        // ==========================================================================

        /// <summary>
        /// Get a list of all available OS.
        /// </summary>
        /// <param name="operatingSystems">Array of 'OperatingSystem' objects.</param>
        /// <param name="isSilent">True to run silently, without displaying any error messages to the user.</param>
        DataServerOperationResult GetOperatingSystems(out VelreRia.OS[] operatingSystems, bool isSilent = true);

        /// <summary>
        /// Get a list of all available device models.
        /// </summary>
        /// <param name="deviceModels">Array of 'DeviceModel' objects.</param>
        /// <param name="isSilent">True to run silently, without displaying any error messages to the user.</param>
        DataServerOperationResult GetDeviceModels(out VelreRia.DeviceModel[] deviceModels, bool isSilent = true);

        /// <summary>
        /// Gets firmware file.
        /// </summary>
        /// <param name="firmwareId">Firmware Id.</param>
        /// <param name="firmwareContent">Content of the firmware</param>
        /// <param name="token">CancellationToken</param>
        /// <param name="isSilent">True to run silently, without displaying any error messages to the user.</param>
        DataServerOperationResult GetFirmwareContent(int firmwareId, out VelreRia.FirmwareContent firmwareContent, CancellationToken? token = null, bool isSilent = true);

        /// <summary>
        /// Gets firmware file asynchronously.
        /// </summary>
        /// <param name="firmwareId">Firmware Id.</param>
        /// <param name="callback">Callback invoked on asynchronous operation completion.</param>
        /// <param name="context">Async Context.</param>
        /// <param name="isSilent">True to run silently, without displaying any error messages to the user.</param>
        GeneralOperationResult GetFirmwareContentAsync(int firmwareId, GetFirmwareContentCallback callback, ulong context, bool isSilent = true);

        /// <summary>
        /// Gets driver DLL file.
        /// </summary>
        /// <param name="driverId">Driver Id.</param>
        /// <param name="driverContent">Content of the driver</param>
        /// <param name="token">CancellationToken</param>
        /// <param name="isSilent">True to run silently, without displaying any error messages to the user.</param>
        DataServerOperationResult GetDriverContent(int driverId, out byte[] driverContent, CancellationToken? token = null, bool isSilent = true);

        /// <summary>
        /// Gets driver DLL file asynchronously.
        /// </summary>
        /// <param name="driverId">Driver Id.</param>
        /// <param name="callback">Callback invoked on asynchronous operation completion.</param>
        /// <param name="context">Async Context.</param>
        /// <param name="isSilent">True to run silently, without displaying any error messages to the user.</param>
        GeneralOperationResult GetDriverContentAsync(int driverId, GetDriverContentCallback callback, ulong context, bool isSilent = true);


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
        /// Gets certificate state.
        /// </summary>
        bool CertificateInstalled { get; }

        #endregion

    }
}
