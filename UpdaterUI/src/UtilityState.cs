/*
 * Holds the window-wide state of the updater view: the selected device, menu and tool-strip
 * enabled and visibility flags, the firmware check option, custom-firmware header texts and a set
 * of label strings. The notifying properties store their value and raise PropertyChanged through
 * FirePropertyChanged with a nameof name, so the raised names follow property renames. Some
 * setters drive more state: SelectedDevice also raises SelectionChanged, FirmwareCheckOption
 * raises ManuallyUpdateFWOptionChanged, and IsCustomFirmwareEnabled swaps CustomFirmwareHeader and
 * the exit item's visibility. The headset configuration properties stay pinned to false and
 * Collapsed whatever is assigned. SaveSelectedDevice and RestoreSelectedDevice let a caller park
 * the selection and put it back later.
 */
using System;
using System.ComponentModel;
using System.Windows;
using UpdaterUI.ViewModel;
using ObsaRio;
using ELLEVIOUtils;
using Messages;
namespace UpdaterUI
{
    public class UtilityState : INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps the given view model in the private Model property; the parameterless constructor
        /// below leaves Model null.
        /// </summary>
        public UtilityState(DevListViewModel model)
        {
            this.Model = model;
        }

        public UtilityState() {}
        private DevListViewModel Model { get; set; }
        /// <summary>
        /// On is 0 and Off is 1 explicitly, and None, having no initializer, takes the next value,
        /// 2.
        /// </summary>
        public enum DeviceConfigState { On = 0, Off = 1, None }
        /// <summary>
        /// Raised from the SelectedDevice setter with the newly assigned device, which can be null,
        /// after PropertyChanged for SelectedDevice has fired.
        /// </summary>
        public event Action<SampleDevice> SelectionChanged;
        
        /// <summary>
        /// Raised from the FirmwareCheckOption setter, with true only when the new option is 0.
        /// </summary>
        public event Action<bool> ManuallyUpdateFWOptionChanged;
        private string _elbeTecUpdaterMode;


        public string ElbeTecUpdaterMode
        {
            get
            {
                return this._elbeTecUpdaterMode;
            }
            set
            {
                this._elbeTecUpdaterMode = value;
                this.FirePropertyChanged(nameof(ElbeTecUpdaterMode));
            }
        }


        private SampleDevice _SelectedDevice;
        /// <summary>
        /// Each assignment, even of the same device or of null, first notifies bindings and then
        /// calls SelectionChanged, so a handler of that event sees SelectedDevice already holding
        /// the new value. RestoreSelectedDevice also goes through this setter.
        /// </summary>
        public SampleDevice SelectedDevice
        {
            get { return _SelectedDevice; }
            set 
            {
                _SelectedDevice = value;
                this.FirePropertyChanged(nameof(SelectedDevice));
                // Checked for null so that an assignment with no subscriber attached does not
                // throw.
                if(SelectionChanged != null )
                    SelectionChanged(value);
            }
        }


        private bool _DeviceConfigAvailable;
        public bool DeviceConfigAvailable
        {
            get { return _DeviceConfigAvailable; }
            set
            {
                _DeviceConfigAvailable = value;
                this.FirePropertyChanged(nameof(DeviceConfigAvailable));
            }
        }


        

        /// <summary>
        /// Starts disabled until a caller enables it.
        /// </summary>
        private bool _ConfigureButtonToolStrip_IsEnabled = false;
        public bool ConfigureButtonToolStrip_IsEnabled
        {
            get { return _ConfigureButtonToolStrip_IsEnabled; }
            set
            {
                _ConfigureButtonToolStrip_IsEnabled = value;
                this.FirePropertyChanged(nameof(ConfigureButtonToolStrip_IsEnabled));
            }
        }
        private bool _IsConfigFormOpened;
        public bool IsConfigFormOpened
        {
            get { return _IsConfigFormOpened; }
            set
            {
                _IsConfigFormOpened = value;
                this.FirePropertyChanged(nameof(IsConfigFormOpened));
            }
        }

        /// <summary>
        /// Starts false, so the view counts as not idle until something sets IsIdle.
        /// </summary>
        private bool _IsIdle = false;
        public bool IsIdle
        {
            get { return _IsIdle; }
            set
            {
                _IsIdle = value;
                this.FirePropertyChanged(nameof(IsIdle));
            }
        }

       
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Called only with nameof names, so a renamed property keeps raising its correct name. The
        /// null check skips raising when nobody is subscribed.
        /// </summary>
        private void FirePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        private bool _CheckCurrentVersionToolStrip_IsEnabled;
        public bool CheckCurrentVersionToolStrip_IsEnabled
        {
            get
            {
                return _CheckCurrentVersionToolStrip_IsEnabled;
            }
            set
            {
                _CheckCurrentVersionToolStrip_IsEnabled = value;
                this.FirePropertyChanged(nameof(CheckCurrentVersionToolStrip_IsEnabled));
            }
        }

        private bool _HeadsetConfigurationToolStrip_IsEnabled;
        public bool HeadsetConfigurationToolStrip_IsEnabled
        {
            // Pinned off: the getter returns false whatever was stored, and the setter ignores its
            // value and stores false. The setter still raises PropertyChanged, so bindings reread
            // false.
            get
            {
                return false;
            }
            set
            {
                _HeadsetConfigurationToolStrip_IsEnabled = false;
                this.FirePropertyChanged(nameof(HeadsetConfigurationToolStrip_IsEnabled));
            }
        }

        private Visibility _HeadsetConfigurationToolStrip_Visibility;
        public Visibility HeadsetConfigurationToolStrip_Visibility
        {
            // Pinned like the enabled flag above: reads always give Visibility.Collapsed, and any
            // assigned value is replaced by Collapsed.
            get
            {
                return Visibility.Collapsed; 
            }
            set
            {
                _HeadsetConfigurationToolStrip_Visibility = Visibility.Collapsed;
                this.FirePropertyChanged(nameof(HeadsetConfigurationToolStrip_Visibility));
            }
        }

        /// <summary>
        /// This field and the other Visibility fields not set by a constructor start at
        /// Visibility.Visible, the enum's zero value. So this option, the warning label and the
        /// custom-firmware window count as visible until assigned.
        /// </summary>
        private Visibility _FirmwareUpdateOption_Visibility;
        public Visibility FirmwareUpdateOption_Visibility
        {
            get
            {
                return _FirmwareUpdateOption_Visibility;
            }
            set
            {
                _FirmwareUpdateOption_Visibility = value;
                this.FirePropertyChanged(nameof(FirmwareUpdateOption_Visibility));
            }
        }

        private string _lbWarning_Text;
        public string lbWarning_Text
        {
            get
            {
                return _lbWarning_Text;
            }
            set
            {
                _lbWarning_Text = value;
                this.FirePropertyChanged(nameof(lbWarning_Text));
            }
        }

        private Visibility _lbWarning_Visibility;
        public Visibility lbWarning_Visibility
        {
            get
            {
                return _lbWarning_Visibility;
            }
            set
            {
                _lbWarning_Visibility = value;
                this.FirePropertyChanged(nameof(lbWarning_Visibility));
            }
        }

        /// <summary>
        /// Starts at 1 through the field initializer, which does not run the setter, so no
        /// ManuallyUpdateFWOptionChanged is raised for the start value. Only 0 has a meaning in
        /// this class: assigning 0 raises the event with true, and 1 or any other number raises it
        /// with false.
        /// </summary>
        private int _FirmwareCheckOption = 1;
        public int FirmwareCheckOption
        {

            get { return _FirmwareCheckOption; }
            set
            {
                _FirmwareCheckOption = value;

                this.FirePropertyChanged(nameof(FirmwareCheckOption));

                // "Manually update" option
                if (ManuallyUpdateFWOptionChanged != null)
                    ManuallyUpdateFWOptionChanged(value == 0);

            }
        }

        private bool _CheckLatestVersionToolStrip_IsEnabled;
        public bool CheckLatestVersionToolStrip_IsEnabled
        {
            get
            {
                return _CheckLatestVersionToolStrip_IsEnabled;
            }
            set
            {
                _CheckLatestVersionToolStrip_IsEnabled = value;
                this.FirePropertyChanged(nameof(CheckLatestVersionToolStrip_IsEnabled));
            }
        }

        private string _CheckLatestVersionToolStrip_Header;
        /// <summary>
        /// Read from Language.Instance with MessageType.CheckLatestVersion on every access. There
        /// is no setter and no notification, so the text changes only when a binding rereads it.
        /// </summary>
        public string CheckLatestVersionToolStrip_Header
        {
            get
            {
                return Language.Instance.GetMessage(MessageType.CheckLatestVersion);
            }
        }

        private Visibility _CheckLatestVersionToolStrip_Visibility;
        public Visibility CheckLatestVersionToolStrip_Visibility
        {
            get
            {
                return _CheckLatestVersionToolStrip_Visibility;
            }
            set
            {
                _CheckLatestVersionToolStrip_Visibility = value;
                this.FirePropertyChanged(nameof(CheckLatestVersionToolStrip_Visibility));
            }
        }

        private bool _DataGrid_IsHitTestVisible;
        public bool DataGrid_IsHitTestVisible
        {
            get
            {
                return _DataGrid_IsHitTestVisible;
            }
            set
            {
                _DataGrid_IsHitTestVisible = value;
                this.FirePropertyChanged(nameof(DataGrid_IsHitTestVisible));
            }
        }

        /// <summary>
        /// Starts true, unlike DataGrid_IsHitTestVisible above, which starts false as the bool
        /// default.
        /// </summary>
        private bool _CanSelect = true;
        public bool CanSelect
        {
            get
            {
                return _CanSelect;
            }
            set
            {
                _CanSelect = value;
                this.FirePropertyChanged(nameof(CanSelect));
            }
        }

        /// <summary>
        /// Snapshot slot used by SaveSelectedDevice and RestoreSelectedDevice; a plain
        /// auto-property that raises no notification.
        /// </summary>
        public SampleDevice SavedSelectedDevice
        {
            get; set;
        } 

        /// <summary>
        /// Copies the current reference, null included. The device object itself is shared, not
        /// copied, so later changes to its properties are visible through the snapshot.
        /// </summary>
        public void SaveSelectedDevice()
        {
            this.SavedSelectedDevice = this.SelectedDevice;
        }

        /// <summary>
        /// Goes through the SelectedDevice setter, so PropertyChanged and SelectionChanged both
        /// fire. When the snapshot is null nothing happens, so saving an empty selection and then
        /// restoring leaves the current selection in place. The snapshot is not cleared, so each
        /// further restore reselects the same device.
        /// </summary>
        public void RestoreSelectedDevice()
        {
            if(this.SavedSelectedDevice != null)
                this.SelectedDevice = this.SavedSelectedDevice;
        }

        /// <summary>
        /// From here to NoDeviceFoundString, the string properties are plain text holders with the
        /// same store-then-notify setter. Nothing in this class assigns them, so each stays null
        /// until a caller fills it.
        /// </summary>
        private string _FileString;
        public string FileString
        {
            get => _FileString;
            set
            {
                _FileString = value;
                this.FirePropertyChanged(nameof(FileString));
            }
        }


        private string _ExitString;
        public string ExitString
        {
            get => _ExitString;
            set
            {
                _ExitString = value;
                this.FirePropertyChanged(nameof(ExitString));
            }
        }



        private string _OptionsString;
        public string OptionsString
        {
            get => _OptionsString;
            set
            {
                _OptionsString = value;
                this.FirePropertyChanged(nameof(OptionsString));
            }
        }


        private string _CheckCurrentVersionString;
        public string CheckCurrentVersionString
        {
            get => _CheckCurrentVersionString;
            set
            {
                _CheckCurrentVersionString = value;
                this.FirePropertyChanged(nameof(CheckCurrentVersionString));
            }
        }


        private string _CheckLatestVersionString;
        public string CheckLatestVersionString
        {
            get => _CheckLatestVersionString;
            set
            {
                _CheckLatestVersionString = value;
                this.FirePropertyChanged(nameof(CheckLatestVersionString));
            }
        }


        private string _BrowseFirmwareFileString;
        public string BrowseFirmwareFileString
        {
            get => _BrowseFirmwareFileString;
            set
            {
                _BrowseFirmwareFileString = value;
                this.FirePropertyChanged(nameof(BrowseFirmwareFileString));
            }
        }


        private string _ConfigureDeviceString;
        public string ConfigureDeviceString
        {
            get => _ConfigureDeviceString;
            set
            {
                _ConfigureDeviceString = value;
                this.FirePropertyChanged(nameof(ConfigureDeviceString));
            }
        }


        private string _HeadsetConfigurationString;
        public string HeadsetConfigurationString
        {
            get => _HeadsetConfigurationString;
            set
            {
                _HeadsetConfigurationString = value;
                this.FirePropertyChanged(nameof(HeadsetConfigurationString));
            }
        }


        private string _SaveConfigurationString;
        public string SaveConfigurationString
        {
            get => _SaveConfigurationString;
            set
            {
                _SaveConfigurationString = value;
                this.FirePropertyChanged(nameof(SaveConfigurationString));
            }
        }


        private string _LoadConfigurationString;
        public string LoadConfigurationString
        {
            get => _LoadConfigurationString;
            set
            {
                _LoadConfigurationString = value;
                this.FirePropertyChanged(nameof(LoadConfigurationString));
            }
        }


        private string _FirmwareUpdateOptionString;
        public string FirmwareUpdateOptionString
        {
            get => _FirmwareUpdateOptionString;
            set
            {
                _FirmwareUpdateOptionString = value;
                this.FirePropertyChanged(nameof(FirmwareUpdateOptionString));
            }
        }


        private string _OnceAWeekString;
        public string OnceAWeekString
        {
            get => _OnceAWeekString;
            set
            {
                _OnceAWeekString = value;
                this.FirePropertyChanged(nameof(OnceAWeekString));
            }
        }


        private string _OnceAMonthString;
        public string OnceAMonthString
        {
            get => _OnceAMonthString;
            set
            {
                _OnceAMonthString = value;
                this.FirePropertyChanged(nameof(OnceAMonthString));
            }
        }


        private string _DailyString;
        public string DailyString
        {
            get => _DailyString;
            set
            {
                _DailyString = value;
                this.FirePropertyChanged(nameof(DailyString));
            }
        }


        private string _ManuallyString;
        public string ManuallyString
        {
            get => _ManuallyString;
            set
            {
                _ManuallyString = value;
                this.FirePropertyChanged(nameof(ManuallyString));
            }
        }


        private string _BackupOptionString;
        public string BackupOptionString
        {
            get => _BackupOptionString;
            set
            {
                _BackupOptionString = value;
                this.FirePropertyChanged(nameof(BackupOptionString));
            }
        }

        private string _OnString;
        public string OnString
        {
            get => _OnString;
            set
            {
                _OnString = value;
                this.FirePropertyChanged(nameof(OnString));
            }
        }


        private string _OffString;
        public string OffString
        {
            get => _OffString;
            set
            {
                _OffString = value;
                this.FirePropertyChanged(nameof(OffString));
            }
        }


        private string _SetFirmwareUpdatesFolderString;
        public string SetFirmwareUpdatesFolderString
        {
            get => _SetFirmwareUpdatesFolderString;
            set
            {
                _SetFirmwareUpdatesFolderString = value;
                this.FirePropertyChanged(nameof(SetFirmwareUpdatesFolderString));
            }
        }


        private string _NameString;
        public string NameString
        {
            get => _NameString;
            set
            {
                _NameString = value;
                this.FirePropertyChanged(nameof(NameString));
            }
        }


        private string _CurrentVersionString;
        public string CurrentVersionString
        {
            get => _CurrentVersionString;
            set
            {
                _CurrentVersionString = value;
                this.FirePropertyChanged(nameof(CurrentVersionString));
            }
        }


        private string _NAString;
        public string NAString
        {
            get => _NAString;
            set
            {
                _NAString = value;
                this.FirePropertyChanged(nameof(NAString));
            }
        }


        private string _CheckVersionString;
        public string CheckVersionString
        {
            get => _CheckVersionString;
            set
            {
                _CheckVersionString = value;
                this.FirePropertyChanged(nameof(CheckVersionString));
            }
        }


        private string _LatestVersionString;
        public string LatestVersionString
        {
            get => _LatestVersionString;
            set
            {
                _LatestVersionString = value;
                this.FirePropertyChanged(nameof(LatestVersionString));
            }
        }


        private string _ReleaseNoteString;
        public string ReleaseNoteString
        {
            get => _ReleaseNoteString;
            set
            {
                _ReleaseNoteString = value;
                this.FirePropertyChanged(nameof(ReleaseNoteString));
            }
        }
        private string _ViewNoteString;
        public string ViewNoteString
        {
            get => _ViewNoteString;
            set
            {
                _ViewNoteString = value;
                this.FirePropertyChanged(nameof(ViewNoteString));
            }
        }


        private string _ImportantInfoString;
        public string ImportantInfoString
        {
            get => _ImportantInfoString;
            set
            {
                _ImportantInfoString = value;
                this.FirePropertyChanged(nameof(ImportantInfoString));
            }
        }


        private string _UpdateString;
        public string UpdateString
        {
            get
            {
                return _UpdateString;
            }
            set
            {
                _UpdateString = value;
                this.FirePropertyChanged(nameof(UpdateString));
            }
        }
        private string _ConfigureString;
        public string ConfigureString
        {
            get => _ConfigureString;
            set
            {
                _ConfigureString = value;
                this.FirePropertyChanged(nameof(ConfigureString));
            }
        }


        private string _NoDeviceFoundString;
        public string NoDeviceFoundString
        {
            get => _NoDeviceFoundString;
            set
            {
                _NoDeviceFoundString = value;
                this.FirePropertyChanged(nameof(NoDeviceFoundString));
            }
        }
        /// <summary>
        /// Assigned directly or by the IsCustomFirmwareEnabled setter, which copies
        /// ModifyCustomFirmware or AddCustomFirmware into it.
        /// </summary>
        private string _customFirmwareHeader;
        public string CustomFirmwareHeader
        {
            get
            {
                return _customFirmwareHeader;
            }
            set
            {
                _customFirmwareHeader = value;
                this.FirePropertyChanged(nameof(CustomFirmwareHeader));
            }
        }

        private string _exitCustomFirmwareHeader;
        public string ExitCustomFirmwareHeader
        {
            get
            {
                return _exitCustomFirmwareHeader;
            }
            set
            {
                _exitCustomFirmwareHeader = value;
                this.FirePropertyChanged(nameof(ExitCustomFirmwareHeader));
            }
        }

        private string _customFirmwareTitle;
        public string CustomFirmwareTitle
        {
            get
            {
                return _customFirmwareTitle;
            }
            set
            {
                _customFirmwareTitle = value;
                this.FirePropertyChanged(nameof(CustomFirmwareTitle));
            }
        }

        private bool _isCustomFirmwareEnabled;

        /// <summary>
        /// Switching on sets CustomFirmwareHeader to ModifyCustomFirmware and shows the exit item;
        /// switching off sets it to AddCustomFirmware and collapses the exit item. The header gets
        /// the string held at that moment, so ModifyCustomFirmware and AddCustomFirmware must be
        /// assigned first, or the header becomes null. Later changes to them do not reach the
        /// header until this property is assigned again.
        /// </summary>
        public bool IsCustomFirmwareEnabled
        {
            get => _isCustomFirmwareEnabled;
            set
            {
                _isCustomFirmwareEnabled = value;
                // The flag is notified before the header and exit visibility change, so a handler
                // of this notification still reads the previous header.
                this.FirePropertyChanged(nameof(IsCustomFirmwareEnabled));

                if (value)
                {
                    CustomFirmwareHeader = ModifyCustomFirmware;
                    ExitCustomFirmwaret_Visibility = Visibility.Visible;
                }
                else
                {

                    CustomFirmwareHeader = AddCustomFirmware;
                    ExitCustomFirmwaret_Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Header text for when custom firmware is on; it is copied into CustomFirmwareHeader only
        /// when IsCustomFirmwareEnabled is assigned true.
        /// </summary>
        private string _modifyCustomFirmware;
        public string ModifyCustomFirmware
        {
            get
            {
                return _modifyCustomFirmware;

            }

            set
            {
                _modifyCustomFirmware = value;
                this.FirePropertyChanged(nameof(ModifyCustomFirmware));
            }
        }

        /// <summary>
        /// Header text for when custom firmware is off; it is copied into CustomFirmwareHeader only
        /// when IsCustomFirmwareEnabled is assigned false.
        /// </summary>
        private string _addCustomFirmware;
        public string AddCustomFirmware
        {
            get
            {
                return _addCustomFirmware;
            }
            set
            {
                _addCustomFirmware = value;
                this.FirePropertyChanged(nameof(AddCustomFirmware));
            }
        }

        /// <summary>
        /// Set to Visible or Collapsed by the IsCustomFirmwareEnabled setter; before that setter
        /// first runs, it holds Visible, the enum's zero value.
        /// </summary>
        private Visibility _exitCustomFirmwaret_Visibility;
        public Visibility ExitCustomFirmwaret_Visibility
        {
            get
            {
                return _exitCustomFirmwaret_Visibility;
            }
            set
            {
                _exitCustomFirmwaret_Visibility = value;
                this.FirePropertyChanged(nameof(ExitCustomFirmwaret_Visibility));
            }
        }

        private Visibility _customFirmwareWindow_Visibility;
        public Visibility CustomFirmwareWindow_Visibility
        {
            get
            {
                return _customFirmwareWindow_Visibility;
            }
            set
            {
                _customFirmwareWindow_Visibility = value;
                this.FirePropertyChanged(nameof(CustomFirmwareWindow_Visibility));
            }
        }
        /****  End property area  ***********/
    }

}
