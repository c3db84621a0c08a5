/*
 * Defines a catalog of ready-made ErrorMessage values, each pairing an ErrorType category with the
 * user-facing text for one failed operation. The values are public static fields, so callers read
 * them directly without creating an instance, and the static field initializers build each one
 * once, before first use. Within a region the fields mostly follow a Delete, Add, Update and
 * already-exists pattern that shares one ErrorType. Separate regions hold messages that refuse a
 * delete because another item still depends on the target. Any field can be handed to
 * ErrorMessage.AddErrorMessage or ErrorMessage.SetErrorMessage to collect it into a list.
 */
using ELLEVIOUtils.Enums;
using System;

namespace VelreRia
{
    /// <summary>
    /// Holds only static members, so every message is reached through the class name, as in
    /// DefaultErrorMessages.ErrorAddOS, and there is no instance state at all.
    /// </summary>
    public  class DefaultErrorMessages
    {
        /// <summary>
        /// Creating an instance sets nothing, because the class has no instance fields; the static
        /// messages exist whether or not this constructor ever runs.
        /// </summary>
        public DefaultErrorMessages()
        {
        }

        #region Friendly Name
        /// <summary>
        /// Each field holds one shared ErrorMessage object. Neither the field nor ErrorMessage's
        /// Type and Error properties are read-only, so assigning through any reference changes the
        /// message for every later reader; treat these values as constants.
        /// </summary>
        public static ErrorMessage ErrorDeleteFriendlyName = new ErrorMessage(ErrorType.ErrorFriendlyName, "An error has occurred while deleting the Friendly Name. Please try again.");
        public static ErrorMessage ErrorAddFriendlyName = new ErrorMessage(ErrorType.ErrorFriendlyName, "An error has occurred while adding the Friendly Name. Please try again.");
        public static ErrorMessage ErrorUpdateFriendlyName = new ErrorMessage(ErrorType.ErrorFriendlyName, "An error has occurred while updating the Friendly Name. Please try again.");
        /// <summary>
        /// The already-exists message carries the same ErrorType.ErrorFriendlyName as the three
        /// operation failures above. A consumer that groups by Type sees all four together and must
        /// compare the object or its Error text to tell them apart.
        /// </summary>
        public static ErrorMessage ErrorFriendlyNameExists = new ErrorMessage(ErrorType.ErrorFriendlyName, "An error has occurred: Friendly Name already exists in the list.");

        /// <summary>
        /// This second set uses ErrorType.ErrorFriendlyNameNotContains and says "string" where the
        /// set above says "Friendly Name"; the Type is what separates the two sets, since their
        /// wording pattern is the same.
        /// </summary>
        public static ErrorMessage ErrorDeleteFriendlyNameNotContains = new ErrorMessage(ErrorType.ErrorFriendlyNameNotContains, "An error has occurred while deleting the string. Please try again.");
        public static ErrorMessage ErrorAddFriendlyNameNotContains = new ErrorMessage(ErrorType.ErrorFriendlyNameNotContains, "An error has occurred while adding the string. Please try again.");
        public static ErrorMessage ErrorUpdateFriendlyNameNotContains = new ErrorMessage(ErrorType.ErrorFriendlyNameNotContains, "An error has occurred while updating the string. Please try again.");
        /// <summary>
        /// Unlike the three operation messages before it, the duplicate case offers no "Please try
        /// again" advice, matching the Friendly Name duplicate message above.
        /// </summary>
        public static ErrorMessage ErrorFriendlyNameExistsNotContains = new ErrorMessage(ErrorType.ErrorFriendlyNameNotContains, "An error has occurred: string already exists in the list.");
        #endregion

        #region Core Configuration
        /// <summary>
        /// Every Core Configuration message here shares ErrorType.ErrorCoreConfiguration. The
        /// generic delete failure comes first, followed by five delete refusals that each name what
        /// still depends on the configuration.
        /// </summary>
        public static ErrorMessage ErrorDeleteCoreConfiguration = new ErrorMessage(ErrorType.ErrorCoreConfiguration, "An error has occurred while deleting the Core Configuration. Please try again.");
        /// <summary>
        /// This is a dependency refusal: the text reports that an Application Settings item depends
        /// on the Core Configuration, rather than a failed operation, so it carries no retry
        /// advice.
        /// </summary>
        public static ErrorMessage ErrorDeleteCoreConfigurationSettings = new ErrorMessage(ErrorType.ErrorCoreConfiguration, "An error has occurred: At least one Application Settings item depends on this Core Configuration.");
        public static ErrorMessage ErrorDeleteCoreConfigurationFirmwares = new ErrorMessage(ErrorType.ErrorCoreConfiguration, "An error has occurred: At least one Firmware depends on this Core Configuration.");
        public static ErrorMessage ErrorDeleteCoreConfigurationAdk = new ErrorMessage(ErrorType.ErrorCoreConfiguration, "An error has occurred: At least one ADK depends on this Core Configuration.");
        public static ErrorMessage ErrorDeleteCoreConfigurationDrivers = new ErrorMessage(ErrorType.ErrorCoreConfiguration, "An error has occurred: At least one Driver depends on this Core Configuration.");
        /// <summary>
        /// The ADK refusal above says an ADK depends on the configuration, while this one says the
        /// configuration is connected to ADKs on the 'ADK' tab. Both carry the same Type, so only
        /// the object or the text distinguishes them.
        /// </summary>
        public static ErrorMessage ErrorDeleteCoreConfigurationAdkIntervals = new ErrorMessage(ErrorType.ErrorCoreConfiguration, "An error has occurred: This Core Configuration is connected to one or several ADK on 'ADK' tab.");


        /// <summary>
        /// The add and update failures use the same ErrorType.ErrorCoreConfiguration as the delete
        /// messages above, so the Type does not reveal which operation failed.
        /// </summary>
        public static ErrorMessage ErrorAddCoreConfiguration = new ErrorMessage(ErrorType.ErrorCoreConfiguration, "An error has occurred while adding the Core Configuration. Please try again.");
        public static ErrorMessage ErrorUpdateCoreConfiguration = new ErrorMessage(ErrorType.ErrorCoreConfiguration, "An error has occurred while updating the Core Configuration. Please try again.");
        /// <summary>
        /// The Setting, Firmware and Driver duplicate messages say "selected Core Configuration",
        /// while this one omits "selected".
        /// </summary>
        public static ErrorMessage ErrorCoreConfigurationExists = new ErrorMessage(ErrorType.ErrorCoreConfiguration, "An error has occurred: Core Configuration already exists in the list.");
        #endregion

        #region Device Setting
        /// <summary>
        /// The Device Settings region holds five sets, each with its own ErrorType: the Device
        /// Settings item itself, then its Core Configurations, Version Intervals, Misania Button
        /// Options and Device Options.
        /// </summary>
        public static ErrorMessage ErrorDeleteDeviceSetting = new ErrorMessage(ErrorType.ErrorDeviceSetting, "An error has occurred while deleting the Device Settings. Please try again.");
        public static ErrorMessage ErrorAddDeviceSetting = new ErrorMessage(ErrorType.ErrorDeviceSetting, "An error has occurred while adding the Device Settings. Please try again.");
        public static ErrorMessage ErrorUpdateDeviceSetting = new ErrorMessage(ErrorType.ErrorDeviceSetting, "An error has occurred while updating the Device Settings. Please try again.");
        public static ErrorMessage ErrorDeviceSettingExists = new ErrorMessage(ErrorType.ErrorDeviceSetting, "An error has occurred: Device Settings item already exists in the list.");

        /// <summary>
        /// From here on, the sets gain an Initialize message for a failure while loading the whole
        /// list, which the Device Settings item set above does not have.
        /// </summary>
        public static ErrorMessage ErrorInitializeCoreConfigurationsForSetting = new ErrorMessage(ErrorType.ErrorCoreConfigurationsForSetting, "An error has occurred while initializing the Core Configurations. Please try again.");
        /// <summary>
        /// The text matches ErrorDeleteCoreConfiguration, ErrorDeleteCoreConfigurationForFirmware
        /// and ErrorDeleteCoreConfigurationForDriver. For example, this field carries
        /// ErrorCoreConfigurationsForSetting while the Firmware one carries
        /// ErrorCoreConfigurationForFirmware, so only the Type shows where the failure arose.
        /// </summary>
        public static ErrorMessage ErrorDeleteCoreConfigurationForSetting = new ErrorMessage(ErrorType.ErrorCoreConfigurationsForSetting, "An error has occurred while deleting the Core Configuration. Please try again.");
        public static ErrorMessage ErrorAddCoreConfigurationForSetting = new ErrorMessage(ErrorType.ErrorCoreConfigurationsForSetting, "An error has occurred while adding the Core Configuration. Please try again.");
        public static ErrorMessage ErrorUpdateCoreConfigurationForSetting = new ErrorMessage(ErrorType.ErrorCoreConfigurationsForSetting, "An error has occurred while updating the Core Configuration. Please try again.");
        /// <summary>
        /// The text matches ErrorCoreConfigurationForFirmwareExists and
        /// ErroCoreConfigurationForDriverExists; ErrorType.ErrorCoreConfigurationsForSetting is the
        /// only difference.
        /// </summary>
        public static ErrorMessage ErrorCoreConfigurationForSettingExists = new ErrorMessage(ErrorType.ErrorCoreConfigurationsForSetting, "An error has occurred: selected Core Configuration already exists in the list.");

        /// <summary>
        /// Version Interval messages exist for three owners, each with its own Type:
        /// ErrorVersionIntervalsForSetting here, and ErrorVersionIntervalForFirmware and
        /// ErrorVersionIntervalForAppSettings below. Their delete, add, update and exists texts are
        /// the same.
        /// </summary>
        public static ErrorMessage ErrorInitializeVersionIntervalsForSetting = new ErrorMessage(ErrorType.ErrorVersionIntervalsForSetting, "An error has occurred while initializing the Version Intervals. Please try again.");
        public static ErrorMessage ErrorDeleteVersionIntervalForSetting = new ErrorMessage(ErrorType.ErrorVersionIntervalsForSetting, "An error has occurred while deleting the Version Interval. Please try again.");
        public static ErrorMessage ErrorAddVersionIntervalForSetting = new ErrorMessage(ErrorType.ErrorVersionIntervalsForSetting, "An error has occurred while adding the Version Interval. Please try again.");
        public static ErrorMessage ErrorUpdateVersionIntervalForSetting = new ErrorMessage(ErrorType.ErrorVersionIntervalsForSetting, "An error has occurred while updating the Version Interval. Please try again.");
        public static ErrorMessage ErrorVersionIntervalForSettingExists = new ErrorMessage(ErrorType.ErrorVersionIntervalsForSetting, "An error has occurred: Version Interval already exists in the list.");

        /// <summary>
        /// Misania Button Option messages for a setting, including one for a failure while
        /// initializing the list.
        /// </summary>
        public static ErrorMessage ErrorInitializeMisaniaButtonsForSetting = new ErrorMessage(ErrorType.ErrorMisaniaButtonsForSetting, "An error has occurred while initializing the Misania Button Options. Please try again.");
        /// <summary>
        /// The delete, add, update and exists messages use the same
        /// ErrorType.ErrorMisaniaButtonsForSetting as the initialize message above.
        /// </summary>
        public static ErrorMessage ErrorDeleteMisaniaButtonForSetting = new ErrorMessage(ErrorType.ErrorMisaniaButtonsForSetting, "An error has occurred while deleting the Misania Button Option. Please try again.");
        public static ErrorMessage ErrorAddMisaniaButtonForSetting = new ErrorMessage(ErrorType.ErrorMisaniaButtonsForSetting, "An error has occurred while adding the Misania Button Option. Please try again.");
        public static ErrorMessage ErrorUpdateMisaniaButtonForSetting = new ErrorMessage(ErrorType.ErrorMisaniaButtonsForSetting, "An error has occurred while updating the Misania Button Option. Please try again.");
        public static ErrorMessage ErrorMisaniaButtonForSettingExists = new ErrorMessage(ErrorType.ErrorMisaniaButtonsForSetting, "An error has occurred: selected Misania Button Option already exists in the list.");

        /// <summary>
        /// The Device Option set mirrors the Misania Button set one for one: initialize, delete,
        /// add, update, then exists, all under ErrorType.ErrorDeviceOptionsForSetting.
        /// </summary>
        public static ErrorMessage ErrorInitializeDeviceOptionsForSetting = new ErrorMessage(ErrorType.ErrorDeviceOptionsForSetting, "An error has occurred while initializing the Device Options. Please try again.");
        public static ErrorMessage ErrorDeleteDeviceOptionForSetting = new ErrorMessage(ErrorType.ErrorDeviceOptionsForSetting, "An error has occurred while deleting the Device Option. Please try again.");
        public static ErrorMessage ErrorAddDeviceOptionForSetting = new ErrorMessage(ErrorType.ErrorDeviceOptionsForSetting, "An error has occurred while adding the Device Option. Please try again.");
        public static ErrorMessage ErrorUpdateDeviceOptionForSetting = new ErrorMessage(ErrorType.ErrorDeviceOptionsForSetting, "An error has occurred while updating the Device Option. Please try again.");
        public static ErrorMessage ErrorDeviceOptionForSettingExists = new ErrorMessage(ErrorType.ErrorDeviceOptionsForSetting, "An error has occurred: selected Device Option already exists in the list.");
        #endregion

        #region ADK
        /// <summary>
        /// The ADK-for-device messages use ErrorType.ErrorADKForDevice. This is separate from
        /// ErrorType.ErrorAdk in the later Adk region, which holds a delete refusal for the ADK
        /// itself.
        /// </summary>
        public static ErrorMessage ErrorDeleteADKForDevice = new ErrorMessage(ErrorType.ErrorADKForDevice, "An error has occurred while deleting the ADK. Please try again.");
        public static ErrorMessage ErrorAddADKForDevice = new ErrorMessage(ErrorType.ErrorADKForDevice, "An error has occurred while adding the ADK. Please try again.");
        public static ErrorMessage ErrorUpdateADKForDevice = new ErrorMessage(ErrorType.ErrorADKForDevice, "An error has occurred while updating theADK. Please try again.");
        public static ErrorMessage ErrorADKForDeviceExists = new ErrorMessage(ErrorType.ErrorADKForDevice, "An error has occurred: ADK already exists in the list.");
        #endregion

        #region Firmware
        /// <summary>
        /// The Firmware region has three sets, Core Configuration, Version Interval and Two Step
        /// Interval, each under its own ErrorType. Here the exists message sits before the update
        /// message, which has no effect because each field stands alone.
        /// </summary>
        public static ErrorMessage ErrorDeleteCoreConfigurationForFirmware = new ErrorMessage(ErrorType.ErrorCoreConfigurationForFirmware, "An error has occurred while deleting the Core Configuration. Please try again.");
        public static ErrorMessage ErrorAddCoreConfigurationForFirmware = new ErrorMessage(ErrorType.ErrorCoreConfigurationForFirmware, "An error has occurred while adding the Core Configuration. Please try again.");
        public static ErrorMessage ErrorCoreConfigurationForFirmwareExists = new ErrorMessage(ErrorType.ErrorCoreConfigurationForFirmware, "An error has occurred: selected Core Configuration already exists in the list.");
        public static ErrorMessage ErrorUpdateCoreConfigurationForFirmware = new ErrorMessage(ErrorType.ErrorCoreConfigurationForFirmware, "An error has occurred while updating the Core Configuration. Please try again.");
        /// <summary>
        /// The External Flash file failure uses ErrorType.ErrorCoreConfigurationForFirmware.
        /// Grouping by Type therefore puts it with the Core Configuration messages, and only its
        /// text marks it as a file error.
        /// </summary>
        public static ErrorMessage ErrorEFForFirmwareAdd = new ErrorMessage(ErrorType.ErrorCoreConfigurationForFirmware, "An error has occurred while adding External Flash file. Please try again.");

        /// <summary>
        /// The wording matches the Setting and Application Settings Version Interval messages; the
        /// ErrorVersionIntervalForFirmware Type is what ties it to firmware.
        /// </summary>
        public static ErrorMessage ErrorDeleteVersionIntervalForFirmware = new ErrorMessage(ErrorType.ErrorVersionIntervalForFirmware, "An error has occurred while deleting the Version Interval. Please try again.");
        public static ErrorMessage ErrorAddVersionIntervalForFirmware = new ErrorMessage(ErrorType.ErrorVersionIntervalForFirmware, "An error has occurred while adding the Version Interval. Please try again.");
        public static ErrorMessage ErrorVersionIntervalForFirmwareExists = new ErrorMessage(ErrorType.ErrorVersionIntervalForFirmware, "An error has occurred: Version Interval already exists in the list.");
        public static ErrorMessage ErrorUpdateVersionIntervalForFirmware = new ErrorMessage(ErrorType.ErrorVersionIntervalForFirmware, "An error has occurred while updating the Version Interval. Please try again.");

        /// <summary>
        /// Two Step Interval messages appear only for firmware, under
        /// ErrorType.ErrorTwoStepIntervalForFirmware, with delete, add, exists and update cases.
        /// </summary>
        public static ErrorMessage ErrorDeleteTwoStepIntervalForFirmware = new ErrorMessage(ErrorType.ErrorTwoStepIntervalForFirmware, "An error has occurred while deleting the Two Step Interval. Please try again.");
        public static ErrorMessage ErrorAddTwoStepIntervalForFirmware = new ErrorMessage(ErrorType.ErrorTwoStepIntervalForFirmware, "An error has occurred while adding the Two Step Interval. Please try again.");
        public static ErrorMessage ErrorTwoStepIntervalForFirmwareExists = new ErrorMessage(ErrorType.ErrorTwoStepIntervalForFirmware, "An error has occurred: Two Step Interval already exists in the list.");
        public static ErrorMessage ErrorUpdateTwoStepIntervalForFirmware = new ErrorMessage(ErrorType.ErrorTwoStepIntervalForFirmware, "An error has occurred while updating the Two Step Interval. Please try again.");

        #endregion

        #region Driver
        /// <summary>
        /// The Driver region pairs a Core Configuration set with an Operating System set, under
        /// ErrorType.ErrorCoreConfigurationForDriver and ErrorType.ErrorOSForDriver respectively.
        /// </summary>
        public static ErrorMessage ErrorDeleteCoreConfigurationForDriver = new ErrorMessage(ErrorType.ErrorCoreConfigurationForDriver, "An error has occurred while deleting the Core Configuration. Please try again.");
        public static ErrorMessage ErrorAddCoreConfigurationForDriver = new ErrorMessage(ErrorType.ErrorCoreConfigurationForDriver, "An error has occurred while adding the Core Configuration. Please try again.");
        public static ErrorMessage ErrorUpdateCoreConfigurationForDriver = new ErrorMessage(ErrorType.ErrorCoreConfigurationForDriver, "An error has occurred while updating the Core Configuration. Please try again.");
        public static ErrorMessage ErroCoreConfigurationForDriverExists = new ErrorMessage(ErrorType.ErrorCoreConfigurationForDriver, "An error has occurred: selected Core Configuration already exists in the list.");

        /// <summary>
        /// The Operating System sets for Driver, Application Settings and Application Update share
        /// one text pattern. For example, ErrorAddOSForDriver and ErrorAddOSForAppUpdate both read
        /// "while adding the Operating System" and differ only in Type.
        /// </summary>
        public static ErrorMessage ErrorDeleteOSForDriver = new ErrorMessage(ErrorType.ErrorOSForDriver, "An error has occurred while deleting the Operating System. Please try again.");
        public static ErrorMessage ErrorAddOSForDriver = new ErrorMessage(ErrorType.ErrorOSForDriver, "An error has occurred while adding the Operating System. Please try again.");
        public static ErrorMessage ErrorUpdateOSForDriver = new ErrorMessage(ErrorType.ErrorOSForDriver, "An error has occurred while updating the Operating System. Please try again.");
        public static ErrorMessage ErrorOSForDriverExists = new ErrorMessage(ErrorType.ErrorOSForDriver, "An error has occurred: selected Operating System already exists in the list.");
        #endregion

        #region Application Settings
        /// <summary>
        /// Application Settings has three sets, each under its own Type: Version Interval, Version
        /// Format and Operating System.
        /// </summary>
        public static ErrorMessage ErrorDeleteVersionIntervalForAppSettings = new ErrorMessage(ErrorType.ErrorVersionIntervalForAppSettings, "An error has occurred while deleting the Version Interval. Please try again.");
        public static ErrorMessage ErrorAddVersionIntervalForAppSettings = new ErrorMessage(ErrorType.ErrorVersionIntervalForAppSettings, "An error has occurred while adding the Version Interval. Please try again.");
        public static ErrorMessage ErrorUpdateVersionIntervalForAppSettings = new ErrorMessage(ErrorType.ErrorVersionIntervalForAppSettings, "An error has occurred while updating the Version Interval. Please try again.");
        public static ErrorMessage ErrorVersionIntervalForAppSettingsExists = new ErrorMessage(ErrorType.ErrorVersionIntervalForAppSettings, "An error has occurred: Version Interval already exists in the list.");


        /// <summary>
        /// Version Format messages appear only here, under
        /// ErrorType.ErrorVersionFormatForAppSettings.
        /// </summary>
        public static ErrorMessage ErrorDeleteVersionFormatForAppSettings = new ErrorMessage(ErrorType.ErrorVersionFormatForAppSettings, "An error has occurred while deleting the Version Format. Please try again.");
        public static ErrorMessage ErrorAddVersionFormatForAppSettings = new ErrorMessage(ErrorType.ErrorVersionFormatForAppSettings, "An error has occurred while adding the Version Format. Please try again.");
        public static ErrorMessage ErrorUpdateVersionFormatForAppSettings = new ErrorMessage(ErrorType.ErrorVersionFormatForAppSettings, "An error has occurred while updating the Version Format. Please try again.");
        public static ErrorMessage ErrorVersionFormatForAppSettingsExists = new ErrorMessage(ErrorType.ErrorVersionFormatForAppSettings, "An error has occurred: Version Format already exists in the list.");

        /// <summary>
        /// The texts match the Driver and Application Update Operating System sets;
        /// ErrorType.ErrorOSForAppSettings identifies the owner.
        /// </summary>
        public static ErrorMessage ErrorDeleteOSForAppSettings = new ErrorMessage(ErrorType.ErrorOSForAppSettings, "An error has occurred while deleting the Operating System. Please try again.");
        public static ErrorMessage ErrorAddOSForAppSettings = new ErrorMessage(ErrorType.ErrorOSForAppSettings, "An error has occurred while adding the Operating System. Please try again.");
        public static ErrorMessage ErrorUpdateOSForAppSettings = new ErrorMessage(ErrorType.ErrorOSForAppSettings, "An error has occurred while updating the Operating System. Please try again.");
        public static ErrorMessage ErrorOSForAppSettingsExists = new ErrorMessage(ErrorType.ErrorOSForAppSettings, "An error has occurred: selected Operating System already exists in the list.");
        #endregion

        #region Application Update
        /// <summary>
        /// The Application Update region holds only the Operating System set, under
        /// ErrorType.ErrorOSForAppUpdate.
        /// </summary>
        public static ErrorMessage ErrorDeleteOSForAppUpdate = new ErrorMessage(ErrorType.ErrorOSForAppUpdate, "An error has occurred while deleting the Operating System. Please try again.");
        public static ErrorMessage ErrorAddOSForAppUpdate = new ErrorMessage(ErrorType.ErrorOSForAppUpdate, "An error has occurred while adding the Operating System. Please try again.");
        public static ErrorMessage ErrorUpdateOSForAppUpdate = new ErrorMessage(ErrorType.ErrorOSForAppUpdate, "An error has occurred while updating the Operating System. Please try again.");
        public static ErrorMessage ErrorOSForAppUpdateExists = new ErrorMessage(ErrorType.ErrorOSForAppUpdate, "An error has occurred: selected Operating System already exists in the list.");
        #endregion

        #region Keys To Backup
        /// <summary>
        /// PSKey messages fall under ErrorType.ErrorPSKeyToBackup. Here the duplicate message
        /// carries an Add prefix, ErrorAddPSKeyToBackupExists, unlike the plain Exists names in
        /// most regions.
        /// </summary>
        public static ErrorMessage ErrorDeletePSKeyToBackup = new ErrorMessage(ErrorType.ErrorPSKeyToBackup, "An error has occurred while deleting the PSKey. Please try again.");
        public static ErrorMessage ErrorAddPSKeyToBackup = new ErrorMessage(ErrorType.ErrorPSKeyToBackup, "An error has occurred while adding the PSKey. Please try again.");
        public static ErrorMessage ErrorAddPSKeyToBackupExists = new ErrorMessage(ErrorType.ErrorPSKeyToBackup, "An error has occurred: PSKey already exists in the list.");
        public static ErrorMessage ErrorUpdatePSKeyToBackup = new ErrorMessage(ErrorType.ErrorPSKeyToBackup, "An error has occurred while updating the PSKey. Please try again.");
        #endregion

        #region ConfigurationItem
        /// <summary>
        /// The ADK Configuration and ADK HID Configuration messages share
        /// ErrorType.ErrorConfigurationItem. The Weekly Report Recipient, Vendor MAC Address and
        /// FTP Server messages below use it too, so that Type alone groups five different kinds of
        /// item.
        /// </summary>
        public static ErrorMessage ErrorDeleteConfigurationItem = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while deleting the ADK Configuration. Please try again.");
        /// <summary>
        /// HID variants sit beside the plain variants under the same Type; only the word HID in the
        /// text separates them.
        /// </summary>
        public static ErrorMessage ErrorDeleteHIDConfigurationItem = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while deleting the ADK HID Configuration. Please try again.");
        public static ErrorMessage ErrorAddConfigurationItem = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while adding the ADK Configuration. Please try again.");
        public static ErrorMessage ErrorConfigurationItemExists = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred: ADK Configuration already exists in the list.");
        public static ErrorMessage ErrorHIDConfigurationItemExists = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred: ADK HID Configuration already exists in the list.");
        public static ErrorMessage ErrorUpdateConfigurationItem = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while updating the ADK Configuration. Please try again.");
        public static ErrorMessage ErrorUpdateHIDConfigurationItem = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while updating the ADK HID Configuration. Please try again.");
        #endregion

        #region Configuration
        /// <summary>
        /// The Configuration region has plain and HID pairs for delete, add, update, read and
        /// exists, ten messages in all, all under ErrorType.ErrorConfiguration.
        /// </summary>
        public static ErrorMessage ErrorDeleteConfiguration = new ErrorMessage(ErrorType.ErrorConfiguration, "An error has occurred while deleting the Configuration. Please try again.");
        public static ErrorMessage ErrorDeleteHIDConfiguration = new ErrorMessage(ErrorType.ErrorConfiguration, "An error has occurred while deleting the HID Configuration. Please try again.");
        public static ErrorMessage ErrorAddConfiguration = new ErrorMessage(ErrorType.ErrorConfiguration, "An error has occurred while adding the Configuration. Please try again.");
        public static ErrorMessage ErrorAddHIDConfiguration = new ErrorMessage(ErrorType.ErrorConfiguration, "An error has occurred while adding the HID Configuration. Please try again.");
        public static ErrorMessage ErrorUpdateConfiguration = new ErrorMessage(ErrorType.ErrorConfiguration, "An error has occurred while updating the Configuration. Please try again.");
        public static ErrorMessage ErrorUpdateHIDConfiguration = new ErrorMessage(ErrorType.ErrorConfiguration, "An error has occurred while updating the HID Configuration. Please try again.");
        /// <summary>
        /// Despite the Initialize prefix, the text of this message and its HID partner reports a
        /// failure while reading the Configuration.
        /// </summary>
        public static ErrorMessage ErrorInitializeConfigurations = new ErrorMessage(ErrorType.ErrorConfiguration, "An error has occurred while reading the Configuration. Please try again.");
        public static ErrorMessage ErrorInitializeHIDConfigurations = new ErrorMessage(ErrorType.ErrorConfiguration, "An error has occurred while reading the HID Configuration. Please try again.");
        public static ErrorMessage ErrorConfigurationExists = new ErrorMessage(ErrorType.ErrorConfiguration, "An error has occurred: Configuration already exists in the list.");
        public static ErrorMessage ErrorHIDConfigurationExists = new ErrorMessage(ErrorType.ErrorConfiguration, "An error has occurred: HID Configuration already exists in the list.");
        #endregion

        #region OS
        /// <summary>
        /// The OS region holds three delete refusals, each naming what depends on the Operating
        /// System, plus add and update failures, all under ErrorType.ErrorOS.
        /// </summary>
        public static ErrorMessage ErrorDeleteOSAppSettings = new ErrorMessage(ErrorType.ErrorOS, "An error has occurred: At least one Application Settings item depends on this Operating System.");
        public static ErrorMessage ErrorDeleteOSAppUpdates = new ErrorMessage(ErrorType.ErrorOS, "An error has occurred: At least one Application Update item depends on this Operating System.");
        public static ErrorMessage ErrorDeleteOSDrivers = new ErrorMessage(ErrorType.ErrorOS, "An error has occurred: At least one Driver item depends on this Operating System.");
        public static ErrorMessage ErrorAddOS = new ErrorMessage(ErrorType.ErrorOS, "An error has occurred while adding the OS. Please try again.");
        public static ErrorMessage ErrorUpdateOS = new ErrorMessage(ErrorType.ErrorOS, "An error has occurred while updating the OS. Please try again.");
        #endregion

        #region Adk
        /// <summary>
        /// This is the only message under ErrorType.ErrorAdk. It refuses deleting an ADK that
        /// Devices are connected to and points the user to the Devices' 'ADK' tabs.
        /// </summary>
        public static ErrorMessage ErrorDeleteAdkIntervals = new ErrorMessage(ErrorType.ErrorAdk, "An error has occurred: This ADK is connected to one or several Devices (please chech 'ADK' tabs of Devices).");
        #endregion

        #region MisaniaButton
        /// <summary>
        /// A Misania Button option cannot be deleted while a Device Settings item or an ADK item
        /// depends on it. Each case has its own message.
        /// </summary>
        public static ErrorMessage ErrorDeleteMisaniaButtonDevSettings = new ErrorMessage(ErrorType.ErrorMisaniaButton, "An error has occurred: At least one Device Settings item depends on this Misania Button option.");
        /// <summary>
        /// Both refusals share ErrorType.ErrorMisaniaButton, which is distinct from
        /// ErrorType.ErrorMisaniaButtonsForSetting used for a setting's button list.
        /// </summary>
        public static ErrorMessage ErrorDeleteMisaniaButtonAdk = new ErrorMessage(ErrorType.ErrorMisaniaButton, "An error has occurred: At least one ADK item depends on this Misania Button option.");
        #endregion

        #region DeviceOption
        /// <summary>
        /// Device Option refusals use ErrorType.ErrorDeviceOption, which is distinct from
        /// ErrorType.ErrorDeviceOptionsForSetting used for a setting's option list.
        /// </summary>
        public static ErrorMessage ErrorDeleteDeviceOptionDevSettings = new ErrorMessage(ErrorType.ErrorDeviceOption, "An error has occurred: At least one Device Settings item depends on this Device Option.");
        public static ErrorMessage ErrorDeleteDeviceOptionAdk = new ErrorMessage(ErrorType.ErrorDeviceOption, "An error has occurred: At least one ADK item depends on this Device Option.");
        /// <summary>
        /// Despite DeviceSettings in its name, this text speaks of a Device, while
        /// ErrorDeleteDeviceOptionDevSettings above speaks of a Device Settings item; choose
        /// between them by text, not by name.
        /// </summary>
        public static ErrorMessage ErrorDeleteDeviceOptionDeviceSettings = new ErrorMessage(ErrorType.ErrorDeviceOption, "An error has occurred: At least one Device depends on this Device Option.");
        #endregion

        #region StateSubOptionForDeviceOption and StateOnSubOptionForDeviceOption
        /// <summary>
        /// The State Sub Option set falls under ErrorType.ErrorStateSubOptionForDeviceOption, with
        /// initialize, delete, add, exists and update failures plus a default-count message.
        /// </summary>
        public static ErrorMessage ErrorInitializeStateSubOptionsForDeviceOption = new ErrorMessage(ErrorType.ErrorStateSubOptionForDeviceOption, "An error has occurred while initializing the State Sub Options. Please try again.");
        public static ErrorMessage ErrorDeleteStateSubOptionForDeviceOption = new ErrorMessage(ErrorType.ErrorStateSubOptionForDeviceOption, "An error has occurred while deleting the State Sub Option. Please try again.");
        public static ErrorMessage ErrorAddStateSubOptionForDeviceOption = new ErrorMessage(ErrorType.ErrorStateSubOptionForDeviceOption, "An error has occurred while adding the State Sub Option. Please try again.");
        public static ErrorMessage ErrorStateSubOptionForDeviceOptionExists = new ErrorMessage(ErrorType.ErrorStateSubOptionForDeviceOption, "An error has occurred: State Sub Option already exists in the list.");
        public static ErrorMessage ErrorUpdateStateSubOptionForDeviceOption = new ErrorMessage(ErrorType.ErrorStateSubOptionForDeviceOption, "An error has occurred while updating the State Sub Option. Please try again.");
        /// <summary>
        /// The text states a rule for the list, at most one default State Sub Option. This field
        /// only supplies the message, and nothing in this class checks the rule.
        /// </summary>
        public static ErrorMessage ErrorStateSubOptionForDeviceOptionDefaultExists = new ErrorMessage(ErrorType.ErrorStateSubOptionForDeviceOption, "An error has occurred: State Sub Options list shouldn't have more than one default Sub Option.");
        #endregion

        #region ValueSubOptionForDeviceOption
        /// <summary>
        /// The Value Sub Option set matches the State Sub Option set message for message, with
        /// "Value" in place of "State" and its own ErrorType.
        /// </summary>
        public static ErrorMessage ErrorInitializeValueSubOptionsForDeviceOption = new ErrorMessage(ErrorType.ErrorValueSubOptionForDeviceOption, "An error has occurred while initializing the Value Sub Options. Please try again.");
        public static ErrorMessage ErrorDeleteValueSubOptionForDeviceOption = new ErrorMessage(ErrorType.ErrorValueSubOptionForDeviceOption, "An error has occurred while deleting the Value Sub Option. Please try again.");
        public static ErrorMessage ErrorAddValueSubOptionForDeviceOption = new ErrorMessage(ErrorType.ErrorValueSubOptionForDeviceOption, "An error has occurred while adding the Value Sub Option. Please try again.");
        public static ErrorMessage ErrorValueSubOptionForDeviceOptionExists = new ErrorMessage(ErrorType.ErrorValueSubOptionForDeviceOption, "An error has occurred: Value Sub Option already exists in the list.");
        public static ErrorMessage ErrorUpdateValueSubOptionForDeviceOption = new ErrorMessage(ErrorType.ErrorValueSubOptionForDeviceOption, "An error has occurred while updating the Value Sub Option. Please try again.");
        /// <summary>
        /// This is the same one-default rule as for the State Sub Options, applied to the Value Sub
        /// Options list.
        /// </summary>
        public static ErrorMessage ErrorValueSubOptionForDeviceOptionDefaultExists = new ErrorMessage(ErrorType.ErrorValueSubOptionForDeviceOption, "An error has occurred: Value Sub Options list shouldn't have more than one default Sub Option.");
        #endregion

        #region WeeklyReportRecipient
        /// <summary>
        /// The Weekly Report Recipient messages use ErrorType.ErrorConfigurationItem rather than a
        /// Type of their own, so grouping by Type mixes them with the ADK Configuration messages.
        /// </summary>
        public static ErrorMessage ErrorDeleteWeeklyReportRecipient = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while deleting the Weekly Report Recipient. Please try again.");
        public static ErrorMessage ErrorAddWeeklyReportRecipient = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while adding the Weekly Report Recipient. Please try again.");
        public static ErrorMessage ErrorWeeklyReportRecipientExists = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred: Weekly Report Recipient already exists in the list.");
        public static ErrorMessage ErrorUpdateWeeklyReportRecipient = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while updating the Weekly Report Recipient. Please try again.");
        #endregion

        #region VendorMACAddress
        /// <summary>
        /// The Vendor MAC Address messages also use ErrorType.ErrorConfigurationItem, and this
        /// region keeps separate exists messages for the add and the update case.
        /// </summary>
        public static ErrorMessage ErrorDeleteVendorMACAddress = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while deleting the Vendor MAC Address. Please try again.");
        public static ErrorMessage ErrorAddVendorMACAddress = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while adding the Vendor MAC Address. Please try again.");
        public static ErrorMessage ErrorAddVendorMACAddressExists = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred: Vendor MAC Address already exists in the list.");
        public static ErrorMessage ErrorUpdateVendorMACAddress = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while updating the Vendor MAC Address. Please try again.");
        /// <summary>
        /// This message has the same Type and text as ErrorAddVendorMACAddressExists but is a
        /// separate object. ErrorMessage does not override Equals, so a reference comparison tells
        /// the two apart even though their contents are equal.
        /// </summary>
        public static ErrorMessage ErrorUpdateVendorMACAddressExists = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred: Vendor MAC Address already exists in the list.");
        #endregion

        #region FTPServer
        /// <summary>
        /// The FTP Server messages follow the Vendor MAC Address layout, also under
        /// ErrorType.ErrorConfigurationItem, with distinct exists messages for add and update.
        /// </summary>
        public static ErrorMessage ErrorDeleteFTPServer = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while deleting the FTP Server. Please try again.");
        public static ErrorMessage ErrorAddFTPServer = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while adding the FTP Server. Please try again.");
        public static ErrorMessage ErrorAddFTPServerExists = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred: FTP Server already exists in the list.");
        public static ErrorMessage ErrorUpdateFTPServer = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred while updating the Vendor FTP Server. Please try again.");
        /// <summary>
        /// This forms the same kind of pair as the MAC address one: equal Type and text to
        /// ErrorAddFTPServerExists, but a different object.
        /// </summary>
        public static ErrorMessage ErrorUpdateFTPServerExists = new ErrorMessage(ErrorType.ErrorConfigurationItem, "An error has occurred: FTP Server already exists in the list.");
        #endregion
    }
}
