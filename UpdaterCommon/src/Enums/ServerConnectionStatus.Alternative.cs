/*
 * Server check states; ServerConnectionChecker starts at Unknown before any test.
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
