/*
 * Data server contract in which several operations come in two forms. The blocking form returns a
 * DataServerOperationResult and hands any data back through an out parameter. The Async form takes
 * a callback and a UInt64 context and returns a GeneralOperationResult at once, while the callback
 * later carries an int resultCode, the data and the context.
 */
using System;
using System.Threading;
using VelreRia;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOServerInteraction;

namespace ObsaRio.ELLEVIOInterfaces
{
    public interface IDataServerService : IDisposable
    {
        GeneralOperationResult SetServerType(ServerType serverType);

        /// <summary>
        /// The token is nullable and defaults to null, so callers may leave it out; isSilent
        /// defaults to true on every method that has it.
        /// </summary>
        DataServerOperationResult TestServerConnection(CancellationToken? token = null, bool isSilent = true);

        GeneralOperationResult TestServerConnectionAsync(TestServerAccessCallback callback, UInt64 context, bool isSilent = true);

        DataServerOperationResult GetOperatingSystems(out OS[] operatingSystems, bool isSilent = true);

        DataServerOperationResult GetDeviceModels(out DeviceModel[] deviceModels, bool isSilent = true);

        DataServerOperationResult GetFirmwareContent(int firmwareId, out FirmwareContent firmwareContent, CancellationToken? token = null, Boolean isSilent = true);

        GeneralOperationResult GetFirmwareContentAsync(int firmwareId, GetFirmwareContentCallback callback, UInt64 context, Boolean isSilent = true);

        DataServerOperationResult GetDriverContent(int driverId, out byte[] driverContent, CancellationToken? token = null, Boolean isSilent = true);

        GeneralOperationResult GetDriverContentAsync(int driverId, GetDriverContentCallback callback, UInt64 context, Boolean isSilent = true);

        DataServerOperationResult GetNotificationsJson(string input, out string result, CancellationToken? token = null);

        GeneralOperationResult GetNotificationsJsonAsync(string inputData, GetNotificationsJsonCallback callback, UInt64 context);

        /// <summary>
        /// Takes a context of the same UInt64 type the Async methods accept, so it can name one
        /// pending request.
        /// </summary>
        GeneralOperationResult CancelAsyncCallback(UInt64 context);

        GeneralOperationResult CeaseActivity();

        bool CertificateInstalled { get; }
    }
}
