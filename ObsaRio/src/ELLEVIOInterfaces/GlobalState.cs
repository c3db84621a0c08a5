/*
 * Update and configuration states numbered 0 to 19; Idle is zero and so is the default. Members 14
 * to 18 repeat the reconfigure, download, verify and reset steps for external flash.
 */
namespace ObsaRio.ELLEVIOInterfaces
{
    public enum GlobalState : int
    {
        Idle = 0,

        HidToDFUDeviceConfigurationReset = 1,

        DeviceConfiguration = 2,

        DeviceConfigurationReset = 3,

        DeviceConfigurationRestoreDefaultReset = 4,

        LoadConfiguration = 5,

        LoadConfigurationFailReset = 6,

        Reconfiguring = 7,

        Downloading = 8,

        DownloadingVerifying = 9,

        Verifying = 10,

        ResetUpdate = 11,

        UpgradeCompleted = 12,

        ApplyChanges = 13,

        ReconfiguringExternalFlash = 14,

        DownloadingExternalFlash = 15,

        VerifyingExternalFlash = 16,

        ResetUpdateExternalFlash = 17,

        ResetReconfiguringExternalFlash = 18,

        WaitingForUpdate = 19,

        // Stages that the DFU engine reports as done, by their engine state numbers.
        ReconfiguringDone = Updater.Common.Enums.Sdk.State.Reconfiguring,

        DoneDownload = Updater.Common.Enums.Sdk.State.Downloading,

        DoneVerify = Updater.Common.Enums.Sdk.State.Verifying,

        DoneDownloadExternalFlash = Updater.Common.Enums.Sdk.State.DownloadingExternalFlash,

        DoneVerifyExternalFlash = Updater.Common.Enums.Sdk.State.VerifyingExternalFlash,
    }
}
