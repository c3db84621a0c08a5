/*
 * States of the server connection check, with Unknown as the zero default.
 */
namespace Updater.Common.Enums
{
    public enum ServerConnectionStatus
    {
        Unknown,
        Checking,
        Connected,
        NoConnection
    }
}
