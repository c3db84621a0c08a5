/*
 * Status codes of a native HID DFU library, as the inline comments describe. Values run without
 * gaps from 0 down to -24, so any int in that range maps to a named member and anything outside it
 * stays unnamed. Zero is the single no-error code and every other member is negative, so a test
 * for zero or for a negative value counts partial success as failure. Partial success can only be
 * handled differently by testing those members by name.
 */
using System;

namespace ObsaRio.ELLEVIOHidDfuLibrary
{
    /// <summary>
    /// Every member has an explicit value, so reordering the members leaves each number unchanged.
    /// </summary>
    public enum LibraryStatus
    {
        HIDDFU_ERROR_NONE =  0,/* No error in latest HIDDFU library call */
        HIDDFU_ERROR_SEQUENCE =  -1,/* The applicable DLL call function is not called in correct sequence        */
        HIDDFU_ERROR_CONNECTION =  -2,/* Connect to the device failed                                             */
        HIDDFU_ERROR_FILE_OPEN_FAILED =  -3,/* Opening the firmware file on the host failed                      */
        HIDDFU_ERROR_FILE_WRITE_FAILED =  -4,/* Writing firmware file to the device failed                       */
        HIDDFU_ERROR_FILE_INVALID_FORMAT =  -5,/* Uploaded firmware file failed basic validation                  */
        HIDDFU_ERROR_FILE_CRC_INCORRECT =  -6,/* Uploaded firmware file failed CRC check at device side          */
        HIDDFU_ERROR_FILE_READ_FAILED =  -7,/* Reading the firmware file on the host failed                      */
        HIDDFU_ERROR_UPGRADE_FAILED =  -8,/* Starting of firmware upgrade process on device failed              */
        HIDDFU_ERROR_RESET_FAILED =  -9,/* Resetting device to operational mode failed                          */
        HIDDFU_ERROR_OUT_OF_MEM =  -10,/* Memory allocation failure                                             */
        HIDDFU_ERROR_INVALID_PARAMETER =  -11,/* Invalid parameter passed to the DLL API                        */
        HIDDFU_ERROR_DRIVER_INTERFACE_FAILURE =  -12,/* Failure to send communicate with driver interface        */
        HIDDFU_ERROR_OPERATION_FAILED_TO_START =  -13,/* Failure in starting the operation on device           */
        HIDDFU_ERROR_BUSY =  -14,/* Previous operation is in progress when continued                           */
        HIDDFU_ERROR_CLEAR_STATUS_FAILED =  -15,/* Clear warning status failed during operation timeout        */
        HIDDFU_ERROR_DEVICE_FIRMWARE =  -16,/* Operation failed due to device firmware issue/unexpected        */
        HIDDFU_ERROR_UNSUPPORTED =  -17,/* Generic library or device level unsupported feature                 */
        /// <summary>
        /// Partial success has two codes here, -18 and -24, so a handler meant to treat partial
        /// success specially has to match both of them.
        /// </summary>
        HIDDFU_ERROR_OPERATION_PARTIAL_SUCCESS =  -18,/* Generic operation partially passed due to warnings     */
        HIDDFU_ERROR_PARAM_TOO_SMALL =  -19,/* The parameter to API, buffer length is too small                 */
        HIDDFU_ERROR_UNKNOWN =  -20,/* Generic unknown error                                                     */
        HIDDFU_ERROR_VERSION_MISMATCH =  -21,/* Firmware and Library version mismatch is unsupported             */
        HIDDFU_ERROR_NO_OP_IN_PROGRESS =  -22,/* No operation is in progress when a stop operation is called       */
        HIDDFU_ERROR_NO_RESPONSE =  -23,/* No response from device after sending specific command              */
        HIDDFU_ERROR_OP_PARTIAL_SUCCESS_NO_RESPONSE =  -24,/* Operation failed after partial success without response */
    };
}
