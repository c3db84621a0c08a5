/*
 * Device modes numbered from 0 in declared order, Unknown being the default.
 */
namespace VelreRia
{
    public enum ModeType
    {
        Unknown,
        USB_8670,
        DFU_8670,
        HID_8670,
        HID_8670_Prompt,
        USB_DFU_8670,
        USB_DFU_8670_Prompt,
        HID_8670_Custom_Commands,
        USB_DFU_8670_Custom_Commands,
        HID_5126_Custom_Commands,
        USB_DFU_5126_Custom_Commands,
        HID_AIROHA_1585,
        ClassicDfu,
        ClassicDfuBLE,
        ClassicDfuPs,
        ClassicDfuRBL,
        DFUMode,
        DFU_OTA,
        DFU_OTA_IN_APP,
        HID_5126,
        HID_5135,
        PSKeyClassicDFU,
        PSKeyClassicDFUAlt,
        PSKeyClassicDFUBypassAlt,
        /// <summary>
        /// Device.IsPSKeysModeType treats this member and PSKeysModeNoOCS as PS key modes.
        /// </summary>
        PSKeysMode,
        PSKeysModeNoOCS,
        PublicAudioClassic,
        RasC1,
        RasHID,
        RasHIDwBT,
        USB_DFU,
        USB_DFU_HID_ANC,
        USB_DFU_HID_BT,
        USB_DFU_HID_HID,
        USB_DFU_HID_SPP,
        Connect,
        HadsetReceiverLink,
        HeadsetLink,
        Disconnected
    }
}
