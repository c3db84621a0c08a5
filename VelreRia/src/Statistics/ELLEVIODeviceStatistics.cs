/*
 * Holds the statistics kept for one device, with its settings, activity time span and firmware
 * update entries; the constructor only stores the values as passed.
 */
using System;
using System.Collections.Generic;
using ELLEVIOUtils;
using Version = ELLEVIOUtils.Version;

namespace VelreRia.Statistics
{
    public class ELLEVIODeviceStatistics
    {
        public string DeviceId { get; set; }
        public Version FWVersion { get; set; }
        public UserYesNoChoice MultipointOption { get; set; }
        public UserYesNoChoice A2DPOption { get; set; }
        public int DeviceModelId { get; set; }
        public int MisaniaButtonId { get; set; }
        public DateTime FirstActivityDateTime { get; set; }
        public DateTime LastActivityDateTime { get; set; }
        /// <summary>
        /// Each entry counts one old-to-new firmware transition with its times; the list is kept by
        /// reference and may be null.
        /// </summary>
        public List<ELLEVIOFirmwareUpdateStatistics> FirmwareUpdates { get; set; }

        /// <summary>
        /// Parameter order differs from property order: the two activity times come before the
        /// model and button ids, so positional callers must follow this signature.
        /// </summary>
        public ELLEVIODeviceStatistics(string deviceId,
            Version fwVersion,
            UserYesNoChoice multipointOption,
            UserYesNoChoice a2dpOption,
            DateTime firstActivityDateTime,
            DateTime lastActivityDateTime,
            int deviceModelId,
            int misaniaButtonId,
            List<ELLEVIOFirmwareUpdateStatistics> firmwareUpdates)
        {
            this.DeviceId = deviceId;
            this.FWVersion = fwVersion;
            this.MultipointOption = multipointOption;
            this.A2DPOption = a2dpOption;
            this.FirstActivityDateTime = firstActivityDateTime;
            this.LastActivityDateTime = lastActivityDateTime;
            this.DeviceModelId = deviceModelId;
            this.MisaniaButtonId = misaniaButtonId;
            this.FirmwareUpdates = firmwareUpdates;
        }
    }
}
