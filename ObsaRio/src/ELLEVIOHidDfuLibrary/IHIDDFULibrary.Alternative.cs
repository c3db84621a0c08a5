using System;

namespace ObsaRio.ELLEVIOHidDfuLibrary
{
    /// <summary>
    /// Status codes from the HID DFU library: zero means no error and every failure is negative, so
    /// callers can test for a result below zero.
    /// </summary>
    public enum LibraryStatus
    {
        HIDDFU_ERROR_NONE = 0,
        HIDDFU_ERROR_SEQUENCE = -1,
        HIDDFU_ERROR_CONNECTION = -2,
        HIDDFU_ERROR_FILE_OPEN_FAILED = -3,
        HIDDFU_ERROR_FILE_WRITE_FAILED = -4,
        HIDDFU_ERROR_FILE_INVALID_FORMAT = -5,
        HIDDFU_ERROR_FILE_CRC_INCORRECT = -6,
        HIDDFU_ERROR_FILE_READ_FAILED = -7,
        HIDDFU_ERROR_UPGRADE_FAILED = -8,
        HIDDFU_ERROR_RESET_FAILED = -9,
        HIDDFU_ERROR_OUT_OF_MEM = -10,
        HIDDFU_ERROR_INVALID_PARAMETER = -11,
        HIDDFU_ERROR_DRIVER_INTERFACE_FAILURE = -12,
        HIDDFU_ERROR_OPERATION_FAILED_TO_START = -13,
        HIDDFU_ERROR_BUSY = -14,
        HIDDFU_ERROR_CLEAR_STATUS_FAILED = -15,
        HIDDFU_ERROR_DEVICE_FIRMWARE = -16,
        HIDDFU_ERROR_UNSUPPORTED = -17,
        /// <summary>
        /// A partial success is still a non-zero code, so a check for zero alone reports it as a
        /// failure.
        /// </summary>
        HIDDFU_ERROR_OPERATION_PARTIAL_SUCCESS = -18,
        HIDDFU_ERROR_PARAM_TOO_SMALL = -19,
        HIDDFU_ERROR_UNKNOWN = -20,
        HIDDFU_ERROR_VERSION_MISMATCH = -21,
        HIDDFU_ERROR_NO_OP_IN_PROGRESS = -22,
        HIDDFU_ERROR_NO_RESPONSE = -23,
        HIDDFU_ERROR_OP_PARTIAL_SUCCESS_NO_RESPONSE = -24,
    }
    /// <summary>
    /// Native-style DFU library contract; most methods return zero or a negative status code
    /// matching LibraryStatus, and progress, completion and abort are reported through the events.
    /// </summary>
    internal interface IHIDDFULibrary
    {
        /// <summary>
        /// Occurs when HID DFU Library update the progress
        /// </summary>
        event EventHandler<UpdateProgressHIDDfuEvent> UpdateProgressEvent;

        /// <summary>
        /// Occurs when HID DFU Library finishes the requested operation
        /// </summary>
        event EventHandler<EventArgs> UpdateDoneEvent;

        /// <summary>
        /// Occurs when HID DFU Library aborted the requested operation
        /// </summary>
        event EventHandler<EventArgs> UpdateAbortEvent;

        /// <summary>
        /// Searches for devices with the same parameters.
        /// </summary>
        /// <returns>if positive - number of devices found otherwise error code</returns>
        int devicesCount(ushort vid, ushort pid, ushort usage, ushort usagePage);

        /// <summary>
        /// Abort any running upgrade operation.
        /// </summary>
        /// <returns>0 otherwise error code</returns>
        int AbortUpgrade();

        /// <summary>
        /// Gets the string of the last error occurs.
        /// </summary>
        /// <returns>The last error</returns>
        nint getLastError();
        
        /// <summary>
        /// Gets result of an operation.
        /// </summary>
        /// <returns>0 - for success otherwise error code</returns>
        int getResult();

        /// <summary>
        /// Rebooting the device.
        /// </summary>
        /// <returns>0 otherwise error code</returns>
        int resetDevice();

        /// <summary>
        /// Gets the current progress on a running process.
        /// </summary>
        /// <returns>The progress in percent</returns>
        int currentProgress();

        // Device connection

        /// <summary>
        /// Connect to device with the same parameters.
        /// </summary>
        /// <usage>may be 0 </usage>
        /// <usagePage>may be 0 </usagePage>
        /// <returns>0 otherwise error code</returns>
        int connect(ushort vid, ushort pid, ushort usage, ushort usagePage);

        /// <summary>
        /// Disconnect the device connection.
        /// </summary>
        /// <returns>0 otherwise error code</returns>
        int disconnect();

        /// <summary>
        /// Downloading new firmware with a connection.
        /// </summary>
        /// <usage>may be 0 </usage>
        /// <usagePage>may be 0 </usagePage>
        /// <returns>0 otherwise error code</returns>
        int upgradeWithConnect(string fileLocation, ushort vid, ushort pid, ushort usage, ushort usagePage);

    }

    /// <summary>
    /// Public entry point that runs the reconfigure, download and verify stages of a HID DFU
    /// upgrade.
    /// </summary>
    public interface IHIDDfuWrapper
    {
        /// <summary>
        /// Raised with three integer values while a stage runs; subscribe before starting a stage
        /// so that no status report is missed.
        /// </summary>
        event Action<int, int, int> StatusHIDDFUUpdate;

        /// <summary>
        /// Usage and usagePage are passed through with the vendor and product ids to select the HID
        /// interface.
        /// </summary>
        void StartReconfiguring(ushort vid, ushort pid, ushort usage, ushort usagePage);
        /// <summary>
        /// fileLocation is a path to a firmware file on the local disk.
        /// </summary>
        void StartDownloading(string fileLocation, ushort vid, ushort pid, ushort usage, ushort usagePage);
        void StartVerifying(ushort vid, ushort pid, ushort usage, ushort usagePage);
    }
}
