/*
 * Wraps the static native HID DFU API so that firmware can be upgraded on a USB HID device found
 * by vendor id, product id, usage and usage page. Most methods return an int: a count of devices
 * when it is zero or more, or one of the negative error codes below. upgradeWithConnect connects,
 * starts a binary upgrade, then polls progress every two seconds and raises progress, done or
 * abort events until the device reports 100 percent, reports an error, stalls for about five
 * minutes or the abort token is set. Because the native API is static, only one connection and
 * upgrade can be active at a time.
 */
using RenriVel;
using HidDfuAPI;
using System;
using System.Threading;

namespace ObsaRio.ELLEVIOHidDfuLibrary
{
    internal class HIDDFULibrary : IHIDDFULibrary
    {

        /// <summary>
        /// Zero means success and every failure is negative, which lets a method return either a
        /// device count or an error code in the same int.
        /// </summary>
        const int HIDDFU_ERROR_NONE = 0; // No error
        const int HIDDFU_ERROR_SEQUENCE = -1; // Invalid operation sequence
        const int HIDDFU_ERROR_CONNECTION = -2; // Device connection issue
        const int HIDDFU_ERROR_FILE_OPEN_FAILED = -3; // Failed to open the specified file
        const int HIDDFU_ERROR_FILE_WRITE_FAILED = -4; // Failed to write to the file
        const int HIDDFU_ERROR_FILE_INVALID_FORMAT = -5; // File format is invalid
        const int HIDDFU_ERROR_FILE_CRC_INCORRECT = -6; // File CRC check failed
        const int HIDDFU_ERROR_FILE_READ_FAILED = -7; // Failed to read from the file
        const int HIDDFU_ERROR_UPGRADE_FAILED = -8; // Firmware upgrade failed
        const int HIDDFU_ERROR_RESET_FAILED = -9; // Device reset failed
        const int HIDDFU_ERROR_OUT_OF_MEM = -10; // Out of memory
        const int HIDDFU_ERROR_INVALID_PARAMETER = -11; // Invalid parameter
        const int HIDDFU_ERROR_DRIVER_INTERFACE_FAILURE = -12; // Driver interface failure
        const int HIDDFU_ERROR_OPERATION_FAILED_TO_START = -13; // Operation failed to start
        const int HIDDFU_ERROR_BUSY = -14; // Device is busy
        const int HIDDFU_ERROR_CLEAR_STATUS_FAILED = -15; // Clear status operation failed
        const int HIDDFU_ERROR_DEVICE_FIRMWARE = -16; // Device firmware error
        const int HIDDFU_ERROR_UNSUPPORTED = -17; // Unsupported operation
        const int HIDDFU_ERROR_OPERATION_PARTIAL_SUCCESS = -18; // Operation completed with partial success
        const int HIDDFU_ERROR_PARAM_TOO_SMALL = -19; // Parameter is too small
        const int HIDDFU_ERROR_UNKNOWN = -20; // Unknown error
        const int HIDDFU_ERROR_VERSION_MISMATCH = -21; // Version mismatch
        const int HIDDFU_ERROR_NO_OP_IN_PROGRESS = -22; // No operation in progress
        const int HIDDFU_ERROR_NO_RESPONSE = -23; // No response from device
        const int HIDDFU_ERROR_OP_PARTIAL_SUCCESS_NO_RESPONSE = -24; // Operation completed with partial success but no response

        /// <summary>
        /// Static, so each new instance replaces the abort token seen by every instance.
        /// </summary>
        public static System.Threading.CancellationToken IsAbortUpdateToken;

        /// <summary>
        /// Polling period in milliseconds; it is also the step, 2000 / 1000 = 2 seconds, by which
        /// stall time grows on each poll with no progress.
        /// </summary>
        private static int updateProgressEventInterval = 2000;

        public event EventHandler<UpdateProgressHIDDfuEvent> UpdateProgressEvent;
        public event EventHandler<EventArgs> UpdateDoneEvent;
        public event EventHandler<EventArgs> UpdateAbortEvent;

        public HIDDFULibrary(CancellationToken token)
        {
            IsAbortUpdateToken = token;
        }

        /// <summary>
        /// Connects only to count matching devices and disconnects again. A connection error is
        /// handled by one disconnect and one new connect attempt. The count comes from a ushort, so
        /// it is never negative and cannot be mistaken for an error code. On an exception it tries
        /// to disconnect and returns HIDDFU_ERROR_UNKNOWN.
        /// </summary>
        public int devicesCount(ushort vid, ushort pid, ushort usage, ushort usagePage)
        {
            try
            {
                LogWriter.Trace($"DevicesCount method entering...");
                ushort availableDevices;
                var retVal = HidDfuAPI.HidDfu.hidDfuConnect(vid, pid, usage, usagePage, out availableDevices);

                if (retVal == HIDDFU_ERROR_CONNECTION)
                {
                    retVal = HidDfuAPI.HidDfu.hidDfuDisconnect();
                    if (retVal == HIDDFU_ERROR_NONE)
                    {
                        LogWriter.Debug($"DevicesCount method, let's try to close and open the HidDfu library");
                        retVal = HidDfuAPI.HidDfu.hidDfuConnect(vid, pid, usage, usagePage, out availableDevices);
                    }
                }

                if (retVal == HIDDFU_ERROR_NONE)
                {
                    int res = HidDfuAPI.HidDfu.hidDfuDisconnect();

                    if (res == HIDDFU_ERROR_NONE)
                    {
                        LogWriter.Debug($"DevicesCount method, avalibale devices = " + availableDevices);
                        return availableDevices;
                    }
                    else
                    {
                        LogWriter.Error($"DevicesCount method, error disconnect");
                        // The count is dropped here and the disconnect error is returned in its
                        // place.
                        return res;
                    }
                }
                return retVal;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"devicesCount failed Exception Message = {ex.Message}\n Exception StackTrace = {ex.StackTrace}");
                HidDfuAPI.HidDfu.hidDfuDisconnect();
                return HIDDFU_ERROR_UNKNOWN;
            }
        }


        public int AbortUpgrade()
        {
            try
            {
                LogWriter.Info("AbortUpgrade hidDfuStop");
                // Asks the native library to stop the running operation and returns its status
                // code.
                return HidDfuAPI.HidDfu.hidDfuStop(0);
            }
            catch (Exception ex)
            {
                LogWriter.Error($"AbortUpgrade failed Exception Message = {ex.Message}\n Exception StackTrace = {ex.StackTrace}");
                return HIDDFU_ERROR_UNKNOWN;
            }
        }

        public IntPtr getLastError()
        {
            try
            {
                return HidDfuAPI.HidDfu.hidDfuGetLastError();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public int getResult()
        {
            try
            {
                return HidDfuAPI.HidDfu.hidDfuGetResult();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public int resetDevice()
        {
            try
            {
                return HidDfuAPI.HidDfu.hidDfuResetDevice();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public int currentProgress()
        {
            try
            {
                return HidDfuAPI.HidDfu.hidDfuGetProgress();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// On success the library stays connected and the device count is returned; the caller must
        /// call disconnect afterwards.
        /// </summary>
        public int connect(ushort vid, ushort pid, ushort usage, ushort usagePage)
        {

            try
            {
                ushort availableDevices;
                var retVal = HidDfuAPI.HidDfu.hidDfuConnect(vid, pid, usage, usagePage, out availableDevices);

                if (retVal == HIDDFU_ERROR_NONE)
                {
                    return (int)availableDevices;
                }
                else
                {
                    return retVal;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int disconnect()
        {
            try
            {
                return HidDfuAPI.HidDfu.hidDfuDisconnect();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns HIDDFU_ERROR_NONE both after a completed upgrade and after an abort, so callers
        /// learn which one happened from the UpdateDoneEvent or UpdateAbortEvent event.
        /// </summary>
        public int upgradeWithConnect(string fileLocation, ushort vid, ushort pid, ushort usage, ushort usagePage)
        {
            try
            {
                LogWriter.Trace($"upgradeWithConnect method entering...");
                ushort availableDevices;
                var connectionResult = HidDfuAPI.HidDfu.hidDfuConnect(vid, pid, usage, usagePage, out availableDevices);

                // As in devicesCount, one connection error is handled by disconnecting and
                // connecting again once.
                if (connectionResult == HIDDFU_ERROR_CONNECTION)
                {
                    connectionResult = HidDfuAPI.HidDfu.hidDfuDisconnect();
                    if (connectionResult == HIDDFU_ERROR_NONE)
                    {
                        LogWriter.Debug($"DevicesCount method, let's try to close and open the HidDfu library");
                        connectionResult = HidDfuAPI.HidDfu.hidDfuConnect(vid, pid, usage, usagePage, out availableDevices);
                    }
                }

                if (connectionResult != HIDDFU_ERROR_NONE)
                {
                    LogWriter.Error($"upgradeWithConnect method, hidDfuConnect failed = {connectionResult}");
                    return connectionResult;
                }
                LogWriter.Trace($"upgradeWithConnect method, start  hidDfu Upgrade Bin...");
                connectionResult = HidDfuAPI.HidDfu.hidDfuUpgradeBin(fileLocation);

                // If the upgrade does not start, the polling loop is skipped, the library is
                // disconnected and the start error code is returned.
                if (connectionResult == HIDDFU_ERROR_NONE)
                {
                    int prevPercent = 0;
                    int percent = 0;
                    var responseTimeOutInterval = TimeSpan.FromMinutes(5);
                    var responseTimeOut = TimeSpan.Zero;
                    do
                    {
                        // The abort token is checked at the start of each poll, so a cancel takes
                        // effect within about two seconds.
                        if (IsAbortUpdateToken.IsCancellationRequested)
                        {
                            AbortUpgrade();
                            HidDfuAPI.HidDfu.hidDfuDisconnect();
                            UpdateAbortEvent?.Invoke(this, new EventArgs());
                            LogWriter.Trace($"upgradeWithConnect start Abort Update");
                            return HIDDFU_ERROR_NONE;
                        }

                        prevPercent = percent;
                        percent = HidDfuAPI.HidDfu.hidDfuGetProgress();
                        // On the first poll prevPercent is 0, so a device still reporting 0
                        // already counts as no progress. Each such poll adds 2 seconds, and the
                        // test fails only once the total is over 5 minutes: after 151 polls with
                        // no progress the total is 302 seconds, and the 152nd poll returns.
                        if (percent == prevPercent)
                        {
                            if (responseTimeOut > responseTimeOutInterval)
                            {
                                HidDfuAPI.HidDfu.hidDfuDisconnect();
                                return HIDDFU_ERROR_OP_PARTIAL_SUCCESS_NO_RESPONSE;
                            }
                            else
                            {
                                responseTimeOut += TimeSpan.FromSeconds(updateProgressEventInterval / 1000);
                            }
                        }
                        else
                        {
                            // Any change in the reported percentage resets the stall timer.
                            responseTimeOut = TimeSpan.Zero;
                        }

                        UpdateProgressEvent?.Invoke(this, new UpdateProgressHIDDfuEvent() { Percent = percent });
                        // The native result is checked on every poll, so a failure reported by the
                        // device ends the upgrade with its error code before progress reaches 100.
                        var upgradeResult = HidDfuAPI.HidDfu.hidDfuGetResult();
                        if (upgradeResult != HIDDFU_ERROR_NONE)
                        {
                            LogWriter.Error($"upgradeWithConnect method, upgrade failed, error code = {upgradeResult}");
                            HidDfuAPI.HidDfu.hidDfuDisconnect();
                            return upgradeResult;
                        }

                        // The wait comes after the progress event, so 100 percent is reported
                        // before the loop ends about two seconds later.
                        Thread.Sleep(updateProgressEventInterval);
                        
                    } while (percent != 100);
                }

                // The result of this disconnect is not checked; the branch below depends only on
                // whether the upgrade started.
                HidDfuAPI.HidDfu.hidDfuDisconnect();

                if (connectionResult == HIDDFU_ERROR_NONE)
                {
                    LogWriter.Trace($"upgradeWithConnect method, upgrade compleate");
                    UpdateDoneEvent?.Invoke(this, new EventArgs());
                    return connectionResult;
                }
                else
                {
                    LogWriter.Error($"upgradeWithConnect method, hidDfuDisconnect failed = {connectionResult}");
                    return connectionResult;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error($"upgradeWithConnect failed Exception Message = {ex.Message}\n Exception StackTrace = {ex.StackTrace}");
                try { HidDfuAPI.HidDfu.hidDfuDisconnect(); } catch (Exception) { }
                return HIDDFU_ERROR_UNKNOWN;
            }


        }
    }
}
