/*
 * General results returned by SDK calls, including the Async methods of the service interfaces,
 * which return this type at once. Success is zero and each failure is negative. The numbering
 * skips -6 to -9, -11 and -17 to -19, so those ints cast to unnamed values.
 */
namespace ObsaRio.ELLEVIOEnums
{
    public enum GeneralOperationResult : int
    {
        Success = 0,

        UnknownError = -1,

        NotInitialized = -2,

        AsyncInvocationFailed = -3,

        UserInterrupted = -4,

        ForbiddenInOfflineMode = -5,

        DLLDependencyMissing = -10,

        ConnectedDevicesDetectionFailed = -12,

        CertificateInstallationFailed = -13,

        ServerConnectionFailed = -14,

        ServerOperationFailed = -15,

        ReadDBFailed = -16,

        LoadDevicesFailed = -20,

        AccessViolation = -21,

        ReadPSKeyFailed = -22,

        WritePSKeyFailed = -23,

        ReadHIDDataFailed = -24,

        GetDeviceNameFailed = -25,

        GetFirmwareVersionFailed = -26,

        GetDeviceHIDInterfaceNumbersFailed = -27,

        GetDeviceUSBInfoFailed = -28,

        GetDeviceArrivalProcessingFailed = -29,

        GetDeviceRemoveProcessingFailed = -30,

        GetDevicePathFailed = -31,

        UpgradingFailed = -32,
    }
}
