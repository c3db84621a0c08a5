/*
 * Declares the value sets for a DFU outcome, the kind of an update event and the overall state of
 * a device update, each member pinned to an explicit integer.
 */
namespace ObsaRio.ELLEVIOInterfaces
{
    /// <summary>
    /// Result of a DFU operation.
    /// </summary>
    public enum DFUResult
    {
        /// <summary>
        /// As the zero value, Device_Unknown is what an unassigned DFUResult holds, so a result
        /// that was never set reads as unknown rather than Success.
        /// </summary>
        Device_Unknown = 0,
        NewFWBad = 1,
        NewFWNotFound = 2,
        Error = 3,
        Success = 4,
        BackupStartFailed = 5,
        UpdateStartFailed = 6,
        ManifestStartFailed = 7
    }

    /// <summary>
    /// Type of an update event.
    /// </summary>
    public enum EventUpdateType
    {
        StartedType = 0,
        ProgressType = 1,
        CompletedType = 2,
        ErrorType = 3
    }

    /// <summary>
    /// Overall state of the device update process.
    /// </summary>
    public enum GlobalState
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
        /// <summary>
        /// External flash steps have their own states, 14 to 18, separate from the internal
        /// Reconfiguring, Downloading and Verifying states.
        /// </summary>
        ReconfiguringExternalFlash = 14,
        DownloadingExternalFlash = 15,
        VerifyingExternalFlash = 16,
        ResetUpdateExternalFlash = 17,
        ResetReconfiguringExternalFlash = 18,
        WaitingForUpdate = 19
    }
}
