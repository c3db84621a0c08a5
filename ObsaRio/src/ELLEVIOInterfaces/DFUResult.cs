/*
 * Unlike the other result enums, Success here is 4 and zero is Device_Unknown, so zero does not
 * mean success.
 */
namespace ObsaRio.ELLEVIOInterfaces
{
    ///  Enum for DFU library result code
    //---------------------------------------------
    public enum DFUResult
    {
        Device_Unknown = 0,
        NewFWBad,
        NewFWNotFound,
        Error,
        Success,
        BackupStartFailed,
        UpdateStartFailed,
        ManifestStartFailed
    }
}
