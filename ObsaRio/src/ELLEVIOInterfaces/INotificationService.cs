/*
 * Shares its name with the service reference's INotificationService in another namespace, so a
 * file importing both must qualify it; notifications arrive as strings.
 */
using System;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOServerInteraction;

namespace ObsaRio.ELLEVIOInterfaces
{
    public interface INotificationService : IDisposable
    {
        event Action<String> NotificationsReceived;

        void Run();
        void Stop();

        GeneralOperationResult GetNotificationsAsync(GetNotificationsJsonCallback callback, UInt64 context);
        GeneralOperationResult CancelAsyncCallback(UInt64 context);
        GeneralOperationResult CeaseActivity();
    }
}
