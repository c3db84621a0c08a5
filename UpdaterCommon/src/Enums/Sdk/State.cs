/*
 * Members have no explicit values, so they number from 0 in declaration order (Inactive 0,
 * Starting 10).
 */
namespace Updater.Common.Enums.Sdk
{
    /// <summary>
    /// Device updating progress state
    /// </summary>
    public enum State
    {
        Inactive,
        Idle,
        Reconfiguring,
        Uploading,
        Downloading,
        Verifying,
        ReconfiguringExternalFlash,
        DownloadingExternalFlash,
        VerifyingExternalFlash,
        Aborting,
        Starting
    }
}
