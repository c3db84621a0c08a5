/*
 * Provides one shared source of user-facing text for the updater. On construction it reads a
 * language code from the current user's registry, turns it into a specific culture with en-US as
 * the fallback, and keeps that culture for all later lookups. GetMessage turns a MessageType
 * member's name into a resource key and looks it up in the embedded Messages.Res resources for
 * that culture, while the help and readme helpers pick a Chinese document variant when the
 * culture's language is zh. SDK error codes, typed or as raw integers, map to fixed English
 * sentences that bypass both the resources and the culture. The culture is only set in the
 * constructor, so a changed registry value is seen only by a newly built instance.
 */
using System;
using System.Globalization;
using System.Resources;
using Microsoft.Win32;
using System.Reflection;
using Updater.Common.Enums.Sdk;
using Messages;
using MessageType= Messages.MessageType;

namespace Messages
{
    /// <summary>
    /// Holds a culture and a resource manager, both set by the constructor; every lookup except the
    /// SDK error mapping reads them.
    /// </summary>
    public class Language
    {
        ResourceManager res_man;   // declare Resource manager to access to specific cultureinfo
        CultureInfo cul;           // declare culture info
        /// <summary>
        /// Shared instance handed out by Instance; stays null until that property is first read.
        /// </summary>
        private static Language _Instance = null;
        /// <summary>
        /// Lock object used only by Instance, so two threads that both see a null _Instance cannot
        /// each build one.
        /// </summary>
        private static object _SyncLock = new object();

        ///<summary>
        ///가장 기본 생성자로만 오브젝트를 생성하도록 함, 상용 Singleton 방식의 코딩스타일
        ///</summary>
        ///<returns>오브젝트의 인스턴스를 리턴</returns>
        public static Language Instance
        {
            get
            {
                // This first check lets later calls return the existing instance without taking
                // the lock.
                if (_Instance == null)
                {
                    lock (_SyncLock)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the instance while this one was waiting for the lock.
                        if (_Instance == null)
                        {
                            // Building the instance reads the registry, so the first reader of
                            // Instance bears that cost.
                            _Instance = new Language();
                        }
                    }
                }
                return _Instance;
            }
        }

        public string GetCulture()
        {
            // Returns only the language part of the culture, so en-US gives "en" and both zh-CN
            // and zh-TW give "zh"; the help and readme file-name methods compare against this
            // value.
            return cul.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// constructor   
        /// </summary>
        /// 
        string cultureFromRegistry = "en-US";
        /// <summary>
        /// Picks the culture in three steps: read the registry value, try to build a specific
        /// culture from it, then force en-US if the value was empty. CreateSpecificCulture turns a
        /// neutral name into a specific one, so a LanguageCode of "de" becomes de-DE and "fr-CA"
        /// stays fr-CA. A name that matches no culture throws and ends up in the catch.
        /// </summary>
        public Language()
        {
            // open updater key
            RegistryKey regkey_bp_updater = Registry
                .CurrentUser
                .OpenSubKey(@"SOFTWARE\ElbeTec\ElbeTec Updater");
            // When the key is missing, the field keeps its initial "en-US". When the key exists
            // but has no LanguageCode value, GetValue returns null and the null-conditional leaves
            // cultureFromRegistry null instead of throwing here.
            if (regkey_bp_updater != null)
            {
                // reads the language from the registry
                cultureFromRegistry = regkey_bp_updater
                    .GetValue("LanguageCode")
                    ?.ToString();
                // The value has already been copied into a string, so the key handle can be closed
                // before the culture is built.
                regkey_bp_updater.Close();
            }
            // The try builds the culture from the registry value; the catch falls back to en-US
            // when that value is not a valid culture name.
            try
            {
                // creates the culture read from the registry
                cul = CultureInfo
                    .CreateSpecificCulture(cultureFromRegistry);
            }
            catch (Exception exc)
            {
                // creates the default culture "en-US"
                cul = CultureInfo
                    .CreateSpecificCulture("en-US");
            }
            finally
            {
                // Runs after either branch, so an empty or whitespace value always ends as en-US
                // even if CreateSpecificCulture accepted it without throwing. A null value has
                // already thrown into the catch, and this step sets the same culture again.
                if (string.IsNullOrWhiteSpace(cultureFromRegistry))
                {
                    // creates the default culture if no language was read from the registry
                    cul = CultureInfo
                        .CreateSpecificCulture("en-US");
                }
            }
            // The resource manager does not store the culture; cul is passed with every GetString
            // call, so it only needs to exist before GetMessage runs.
            SetResourceManager(); // update resource manager based  on new cultureInfo
        }

        /// <summary>
        /// Note that if language is Chinese we use the CN variant of the .rtf file.
        /// We do this because we support unicode in chinese and the help file is in 2 languages
        /// cn and en.
        /// </summary>
        /// <returns>says localized help file name</returns>
        public string GetLocalizedHelpFileName()
        {
            string localizedHelpFileName = "";
            // The default document is used for every language other than Chinese, including
            // cultures that fell back to en-US.
            localizedHelpFileName = "\\doc\\Troubleshooting.rtf";
            // Any Chinese culture, whatever its region, gives "zh" here and switches to the CN
            // document.
            if (this.GetCulture() == "zh")
            {
                localizedHelpFileName = "\\doc\\TroubleshootingCN.rtf";
            }
            // The returned path starts with a backslash and names a file in the doc folder.
            return localizedHelpFileName;
        }

        /// <summary>
        /// Follows the same rule as GetLocalizedHelpFileName: "zh" selects the CN readme, and every
        /// other language gets the default one.
        /// </summary>
        public string GetLocalizedReadMeFileName()
        {
            string localizedReadMeFileName = "\\doc\\ReadMe.rtf";
            if (this.GetCulture() == "zh")
            {
                localizedReadMeFileName = "\\doc\\ReadMeCN.rtf";
            }
            return localizedReadMeFileName;
        }


        /// <summary>
        /// Creates the resource manager for the message resources.
        /// </summary>
        public void SetResourceManager()
        {
            // Looks for the Messages.Res resources in the assembly that contains this class.
            // Calling this again only replaces the manager and does not change which language is
            // used, because the culture comes from cul on each lookup.
            res_man = new ResourceManager("Messages.Res", System.Reflection.Assembly.GetExecutingAssembly());
        }


        /// <summary>
        /// Load string from resource using by msg
        /// "msg" will be converted into string and it will be used to retrieve message string from resource.
        /// </summary>
        /// <param name="msg">one of the enumerated values will be needed</param>
        /// <returns>return a string with the specific language type to show on the screen</returns>
        public string GetMessage(MessageType msg)
        {
            // Convert.ToString on an enum yields the member name, so MessageType.DFUStarted
            // becomes the key "DFUStarted", and renaming a member means renaming the matching
            // resource key. GetString falls back from the specific culture to its parent and then
            // to the neutral resources, and returns null when none of them holds the key.
            return res_man.GetString(Convert.ToString(msg), cul);
        }


        public string GetSdkErrorMessage(int intCode)
        {
            // Enum.IsDefined screens out numbers with no named member, so a number like that
            // returns empty without reaching the switch. A defined number is cast and handled by
            // the typed overload.
            if( Enum.IsDefined(typeof(SdkErrorCodes), intCode))
                return GetSdkErrorMessage((SdkErrorCodes)intCode);

            return string.Empty;
        }



        public string GetSdkErrorMessage(SdkErrorCodes code)
        {
            // Starts empty so that a defined code with no case below passes through default and
            // comes back as an empty string, the same result the integer overload gives for
            // undefined numbers.
            string result = string.Empty;

            // Every text here is a fixed English literal that ignores cul and res_man, so a user
            // with a non-English culture still sees SDK errors in English.
            switch (code)
            {
                case SdkErrorCodes.ServerNotAvailable:
                    result = "Remote server not available";
                    break;
                case SdkErrorCodes.InvalidServerResponse:
                    result = "Unexpected remote server response";
                    break;
                case SdkErrorCodes.CertificateNotInstalled:
                    result = "Application certificate is not installed";
                    break;
                case SdkErrorCodes.ReadDBFailed:
                    result = "Failed to read local DB file";
                    break;
                case SdkErrorCodes.LoadDevicesFailed:
                    result = "Failed to load device list";
                    break;
                case SdkErrorCodes.AccessViolation:
                    result = "Memory access violation";
                    break;
                case SdkErrorCodes.ReadPSKeyFailed:
                    result = "Failed to read device PSKey";
                    break;
                case SdkErrorCodes.WritePSKeyFailed:
                    result = "Failed to write device PSKey";
                    break;
                case SdkErrorCodes.ReadHIDDataFailed:
                    result = "Failed to read device HID data";
                    break;
                case SdkErrorCodes.GetDeviceNameFailed:
                    result = "Failed to read device name";
                    break;
                case SdkErrorCodes.GetFirmwareVersionFailed:
                    result = "Failed to read device firmware version";
                    break;
                case SdkErrorCodes.GetDeviceHIDInterfaceNumbersFailed:
                    result = "Failed to read device HID interface numbers";
                    break;
                case SdkErrorCodes.GetDeviceUSBInfoFailed:
                    result = "Failed to read device USB information";
                    break;
                case SdkErrorCodes.GetDeviceArrivalProcessingFailed:
                    result = "Failed to process device arrival event";
                    break;
                case SdkErrorCodes.GetDeviceRemoveProcessingFailed:
                    result = "Failed to process device removal event";
                    break;
                case SdkErrorCodes.GetDevicePathFailed:
                    result = "Failed to read device path";
                    break;
                case SdkErrorCodes.DatabaseUnavailable:
                    result = "SDK database not available";
                    break;
                case SdkErrorCodes.UnknownOperatingSystem:
                    result = "Failed to detect operating system";
                    break;
                case SdkErrorCodes.DataServerError:
                    result = "Failed to read data from remote server";
                    break;
                case SdkErrorCodes.InvalidData:
                    result = "Invalid data";
                    break;
                case SdkErrorCodes.SwitchToDFUModeFailed:
                    result = "Failed to switch device to DFU mode";
                    break;
                case SdkErrorCodes.SerializationFailed:
                    result = "Failed to serialize object";
                    break;
                case SdkErrorCodes.DeviceNotFound:
                    result = "Device not found";
                    break;
                case SdkErrorCodes.DeviceModelNotFound:
                    result = "Device model not found";
                    break;
                case SdkErrorCodes.DeviceReconfiguringFailed:
                    result = "Device reconfiguring failed";
                    break;
                case SdkErrorCodes.DeviceDownloadingFailed:
                    result = "Device firmware download failed";
                    break;
                case SdkErrorCodes.DeviceVerifyingFailed:
                    result = "Device firmware verification failed";
                    break;
                case SdkErrorCodes.CoreConfigurationNotFound:
                    result = "Matching core configuration not found";
                    break;
                case SdkErrorCodes.DriverNotFound:
                    result = "Driver file not found";
                    break;
                case SdkErrorCodes.DriverFileCorrupted:
                    result = "Driver file corrupted";
                    break;
                case SdkErrorCodes.DriverInstallerMissing:
                    result = "Driver installer is missing";
                    break;
                case SdkErrorCodes.DriverInstallerError:
                    result = "Driver installer internal error";
                    break;
                case SdkErrorCodes.DriverInstallationFailed:
                    result = "Driver installation failed";
                    break;
                case SdkErrorCodes.FirmwareNotFound:
                    result = "Firmware not found";
                    break;
                case SdkErrorCodes.FirmwareFileCorrupted:
                    result = "Firmware file corrupted";
                    break;
                case SdkErrorCodes.FirmwareFileMissing:
                    result = "Firmware file missing";
                    break;
                case SdkErrorCodes.FirmwareNotValidForMode:
                    result = "Firmware file not valid for current device mode";
                    break;
                case SdkErrorCodes.UpgradeInProgress:
                    result = "Another upgrade is in progress";
                    break;
                case SdkErrorCodes.NoActiveUpgrade:
                    result = "No active device upgrade";
                    break;
                case SdkErrorCodes.DeviceUpgradeNotSupported:
                    result = "Device upgrade not supported for current device";
                    break;
                case SdkErrorCodes.NotCompatibleDevicesForUpgrade:
                    result = "Not compatible devices are selected for an upgrade";
                    break;
                case SdkErrorCodes.UpgradeAborted:
                    // Worded differently from UserInterrupted further down, although both report a
                    // cancellation by the user.
                    result = "Upgrade was cancelled by user";
                    break;
                case SdkErrorCodes.DeviceSettingsReadFailed:
                    result = "Failed to read device settings";
                    break;
                case SdkErrorCodes.DeviceConfigurationReadFailed:
                    result = "Failed to read device configuration";
                    break;
                case SdkErrorCodes.DeviceConfigurationWriteFailed:
                    result = "Failed to write device configuration";
                    break;
                case SdkErrorCodes.DeviceConfigurationReadInProgress:
                    result = "Another device configuration read is in progress";
                    break;
                case SdkErrorCodes.DeviceConfigurationWriteInProgress:
                    result = "Another device configuration write is in progress";
                    break;
                case SdkErrorCodes.DeviceConfigurationInvalidFormat:
                    result = "Invalid configuration format provided";
                    break;
                case SdkErrorCodes.DeviceConfigurationInvalidData:
                    result = "Invalid configuration data provided";
                    break;
                case SdkErrorCodes.DeviceConfigurationInvalidVersion:
                    // The text for this invalid-version code talks about installed firmware rather
                    // than a configuration version, so searching for version wording will not find
                    // it.
                    result = "Latest firmware not installed";
                    break;
                case SdkErrorCodes.DeviceConfigurationFailed:
                    result = "Device configuration failed";
                    break;
                case SdkErrorCodes.DeviceConfigurationPartialSuccess:
                    result = "Device configuration partially succeeded";
                    break;
                case SdkErrorCodes.OpenTestEngineFailed:
                    result = "Failed to open test engine";
                    break;
                // Shares its text with ReadHIDDataFailed, so the returned message
                // alone cannot tell these two codes apart.
                case SdkErrorCodes.FailedToReadDeviceHidData:
                    result = "Failed to read device HID data";
                    break;
                case SdkErrorCodes.NotInitialized:
                    result = "Updater SDK not initialized";
                    break;
                case SdkErrorCodes.AsyncInvocationFailed:
                    result = "Failed to invoke async SDK operation";
                    break;
                // UpgradeAborted and this code have separate texts even though both describe the
                // user cancelling.
                case SdkErrorCodes.UserInterrupted:
                    result = "Operation cancelled by user";
                    break;
                case SdkErrorCodes.ForbiddenInOfflineMode:
                    result = "Operation is forbidden in offline mode";
                    break;
                case SdkErrorCodes.DLLDependencyMissing:
                    result = "Dependency DLL library is missing";
                    break;
                case SdkErrorCodes.ConnectedDevicesDetectionFailed:
                    result = "Device detection failed";
                    break;
                case SdkErrorCodes.CertificateInstallationFailed:
                    result = "Application certificate installation failed";
                    break;
                case SdkErrorCodes.ServerConnectionFailed:
                    result = "Server connection failed";
                    break;
                case SdkErrorCodes.ServerOperationFailed:
                    result = "Server operation failed";
                    break;
                // UnknownError gets a readable text, unlike codes that fall to default and return
                // empty.
                case SdkErrorCodes.UnknownError:
                    result = "Unknown error";
                    break;
                default:
                    break;
            }
            // Callers can treat an empty result as "no text known for this code", since both the
            // default branch and the integer overload produce it.
            return result;
        }


    }
}

namespace Messages
{
    /// <summary>
    /// Names the messages that GetMessage can fetch. The member name, not its numeric value, is the
    /// key looked up in Messages.Res, so spellings such as Lable and DonNotShowPrompt must stay
    /// exactly as they are to keep matching their resource entries. UnknownError here is separate
    /// from the SDK code of the same name, and its text comes from the resources rather than a
    /// fixed literal.
    /// </summary>
    public enum MessageType {
        DFUStarted,
        DeviceEnumerationFailQuestion,
        Unknown,
        DFUMode,
        DevUnplug,
        Warning,
        DevUnknown,
        NewFWBad,
        NewFWNotFound,
        Error,
        Wait,
        Fail,
        DFUVerifying,
        DevReset,
        DFUSuccess,
        DFUExit,
        DFUQuestion,
        CheckCountFail,
        DFUNoConnect,
        CheckCurrentVersionQuestion,
        ClearPairingTableQuestion,
        RestoreQuestion,
        RestoreSuccess,
        RestoreFail,
        ClearPairingTableSuccess,
        ClearPairingTableFail,
        DeviceConfigurationSuccess,
        DeviceConfigurationFailed,
        A2DPOnSuccess,
        A2DPOffSuccess,
        A2DPFailed,
        PSKeyExit,
        CheckCurrentVersionExit,
        NewProductVersionAvailableQuestion,
        OldCurrentFirmwareVersion,
        CorruptedCurrentFirmwareVersion,
        InstallDriversFailed,
        InstallDriversInProgress,
        InstallDriversSuccessful,
        DetectFailed,
        InstallDriversSuccessfulReboot,
        NoInternetConnection,
        DFUFileNotValid,
        SelectedFolderEmpty,
        SelectedFolderNotEmpty,
        SelectedFolderGood,
        SelectedDeviceDisconnected,
        SelectedDeviceChanged,
        SaveConfigurationError,
        FoldersAndFilesBrowseDescription,
        FoldersBrowseDescription,
        BrowseFoldersAndFilesError,
        BrowseFoldersError,
        LoadConfigurationError,
        LoadConfigurationSuccess,
        LoadConfigurationFailed,
        LoadConfigurationNotFound,
        LoadConfigurationBadValues,
        LoadConfigurationBadCommand,
        StatusReconfiguring,
        StatusDownloading,
        StatusVerifying,
        SaveConfigurationHIDError,
        PutDFUManuallyPrompt,
        ApplySettingsUserLaterPrompt,
        SoftwareVersionDetected,
        CriticalMessageDefault,
        DatabaseReadInProgress,
        DriverUpdateDetected,
        RemindMeInAnHour,
        RemindMeInADay,
        RemindMeInAWeek,
        RemindMeInAMonth,
        DownloadUpdateNow,
        NewFirmwareIsAvailableFor,
        NewFirmwareVersionDetectedIs,
        InternetConnectionRestored,
        FirmwareFileDownloadFail,
        DriverDownloadFail,
        LatestSoftwareIsAlreadyInstalled,
        ApplicationUpdateIsAvailable,
        DriverUpdateIsAvailable,                                                                                                                                                                                                               
        UnableToFindTheDriver,
        NoDefaultBrowserFound,
        ReleaseNoteLinkIsIncorrect,
        NewProductVersionForDatabaseAvailable,
        SoftwareUpdateIsAvailableTitle,
        NoDefaultBrowserFoundUpdate,
        AutomaticDownloadIsNotValid,
        FatalException,
        CloseAppQuestion,
        VisualRedistributable2013,
        CertificateError,
        HidDllError,
        ConnectionWithDeviceIsLost,
        DatabaseReadDelay,
        PutDFUManuallyUpgradePrompt,
        DisconnectDFUMode,
        ApplyChangesSuccess,
        ApplyChangesFail,
        ApplyChangesQuestion,
        SwitchToClassicDFUDeviceConfigurationFailed,
        UnableToResetTheDeviceAfterConfiguration,
        DeviceConfigurationExitSaveQuestion,
        A2DPOptionDescription,
        MultipointOptionDescription,
        ClearPairingMemoryOptionDescription,
        RestoreOptionDescription,
        MisaniaTextFieldRequired,
        SeveralHidDevicesDetected,
        PleaseConnectUpdate,
        CloseMainWindowForHIDDevice,
        BackupOption,
        BrowseFirmwareFile,
        CheckCurrentVersion,
        CheckLatestVersion,
        CheckVersion,
        Configure,
        ConfigureDevice,
        CurrentVersion,
        Daily,
        Exit,
        File,
        FirmwareUpdateOption,
        HeadsetConfiguration,
        LatestVersion,
        LoadConfiguration,
        Manually,
        NA,
        Name,
        Off,
        On,
        OnceAWeek,
        OnceAMonth,
        Options,
        ReleaseNote,
        SaveConfiguration,
        SetFirmwareUpdatesFolder,
        Update,
        ViewNote,
        NoDeviceFound,

        /// <summary>
        /// Members after this point follow the same rule: each name is also the resource key.
        /// </summary>
        CheckSoftwareUpdate,
        DownloadDriverUpdate,
        DownloadSoftwareUpdate,
        RunOnStartup,
        SoftwareUpdateOption,
        Disable,
        About,
        Help,
        No,
        Yes,
        OK,
        Cancel,
        DontShowThisPromptAgain,
        CompatibleApps,
        CompatibleAppsDescription,
        Mute,
        MuteDescription,
        SecondMFB,
        SecondMFBDescription,
        SpeedDial,
        SpeedDialDescription,
        StartApplication,
        StartApplicationDescription,
        VoiceControl,
        VoiceControlDescription,
        BLE,
        BLEDescription,

        Warehouse,
        WarehouseDescription,
        FreezerMode,
        FreezerModeDescription,
        DeviceConfigurationTitle,
        MisaniaButtonOptionLable,
        Selection,
        Description,
        MultipointOptionLable,
        A2DPOptionTitle,
        ClearPairingMemoryLable,
        RestoreOptionLable,
        Clear,
        Restore,
        ClearPairingMemory,
        Save,
        Default,
        Close,
        CheckForUpdate,
        Custom,
        CustomFirmwareTitle,
        ExitCustomFirmware,
        ModifyCustomFirmware,
        AddCustomFirmware,
        CustomFirmwareConfiguration,
        CustomFirmwarePath,
        Browse,
        EraseFilePath,
        EFFilePath,
        DeviceSelection,
        ElbeTecUpdater,
        ElbeTecUpdaterCustomMode,
        Encryption,
        EncryptionFailed,
        UnableToDecryptFile,
        UnableToFindEraseFile,
        UnableToDecryptFirmwareFile,
        UnknownError,
        UnableToFindFirmwareFile,
        StatusDownloadingExternalFlash,
        StatusReconfiguringExternalFlash,
        StatusVerifyingExternalFlash,
        UnableToFindEFFile,
        CustomFirmwareFilePath,
        CustomFirmwareKeyPath,
        CustomFirmwareError,
        KeyFileError,
        SerializationError,
        DecryptionError,
        OSIsNotSupported,
        FirmwareSignatureError,
        EFNotLoaded,
        ImportantInfo,
        DonNotShowPrompt,
        Initializing,
        PreparingFirmwareFile,
        Percent,
        DFUWarning,
        CustomFirmwareSet,
        /// <summary>
        /// Its name uses a different style, but GetMessage still uses it unchanged as the resource
        /// key.
        /// </summary>
        MSG_CHECK_LATEST_BUTTON,
        UnableToCommunicateWithHeadset,
        CFKeyFileMissing,
        MalformedJson,
        CFWMalformedJson,
        /// <summary>
        /// Adding a member here needs a resource entry with exactly the same name, or GetMessage
        /// returns null for it.
        /// </summary>
        CouldNotSave
    }
}
