/*
 * Holds the configuration choices and the activity window recorded for one product installation,
 * next to the same product identity fields that the install record carries. The constructor copies
 * each argument into its property without checks, and every property stays publicly writable
 * afterwards.
 */
using ELLEVIOUtils;

// This class reflects the ELLEVIO Configuration Settings stored in each product installation.

namespace VelreRia.Statistics
{
    public class ELLEVIOProductStatistics
    {
        public ProductVersionTypes ProductVersionType { get; set; }

        public Version ProductVersion { get; set; }

        public string ProductName { get; set; }

        public UserYesNoChoice BackupOption { get; set; }

        public bool RunOnStartupOption { get; set; }

        /// <summary>
        /// Both update check options are plain integers; nothing here gives them a range or a
        /// meaning.
        /// </summary>
        public int SoftwareUpdateCheckOption { get; set; }

        public int FirmwareUpdateCheckOption { get; set; }

        /// <summary>
        /// The first and last activity times are stored as given; nothing here requires the first
        /// to come before the last.
        /// </summary>
        public System.DateTime FirstActivityDateTime { get; set; }

        public System.DateTime LastActivityDateTime { get; set; }

        public ELLEVIOProductStatistics(ProductVersionTypes productVersionType, Version productVersion, string productName, UserYesNoChoice backupOption, bool runOnStartupOption, int softwareUpdateCheckOption, int firmwareUpdateCheckOption, System.DateTime firstActivityDateTime, System.DateTime lastActivityDateTime)
        {
            ProductVersionType = productVersionType;
            ProductVersion = productVersion;
            ProductName = productName;
            BackupOption = backupOption;
            RunOnStartupOption = runOnStartupOption;
            SoftwareUpdateCheckOption = softwareUpdateCheckOption;
            FirmwareUpdateCheckOption = firmwareUpdateCheckOption;
            FirstActivityDateTime = firstActivityDateTime;
            LastActivityDateTime = lastActivityDateTime;
        }
    }
}
