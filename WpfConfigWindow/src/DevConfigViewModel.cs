/*
 * Backs a device configuration window: it exposes labels, a list of configurable settings,
 * read/write progress flags and a status string, and each setter raises PropertyChanged so bound
 * controls refresh. ReadConfiguration first fetches the setting descriptions synchronously. It
 * then starts a headset configuration query whose callback selects each setting's current option
 * from the device values. WriteConfiguration collects the selected options into a name-value set
 * and starts a write whose two callbacks report per-device and overall results. Device must be
 * assigned before either call, and each progress flag stays true from the start of its operation
 * until the final callback or an error path clears it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ObsaRio;
using RenriVel;
using Messages;
using Updater.Common;
using Updater.Common.Enums.Sdk;
using ELLEVIOUtils;
using ELLEVIOUtils.Configuration;

namespace WpfConfigWindow
{
    internal class DevConfigViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by every property setter below through NotifyPropertyChanged, carrying the
        /// property name as a string literal, so a renamed property needs its literal changed too
        /// or its binding stops updating.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Integration Fields
        /// <summary>
        /// Replaced as a whole by ReadConfiguration from the parsed description; the read callback
        /// and WriteConfiguration then work on the items inside it rather than on a new collection.
        /// </summary>
        private ObservableCollection<ConfigOptionDescription> _settings;
        private string _deviceConfigurationTitle;
        private string _columnNameLabel;
        private string _columnValueLabel;
        private string _columnDescriptionLabel;
        private string _readInProgressLabel;
        private string _writeInProgressLabel;
        private string _doNotUnplugLabel;
        private string _saveLabel;
        private string _closeLabel;
        /// <summary>
        /// Both command fields start null and are filled on first access of their properties, so
        /// every later access returns the same command instance.
        /// </summary>
        private ICommand _clickSaveCommand;
        private ICommand _closeWindowCommand;
        #endregion // Integration Fields

        #region Local Fields
        /// <summary>
        /// Raised while a read or write is outstanding; the hosting window refuses to close while
        /// either flag is true, so every path that ends an operation must clear its flag.
        /// </summary>
        private bool _isReadInProgress = false;
        private bool _isWriteInProgress = false;
        /// <summary>
        /// Progress text overwritten by each step and callback; whichever sets it last is what the
        /// view shows.
        /// </summary>
        private string _readWriteStatus;
        #endregion // Local Fields

        #region Integration Properties
        public ObservableCollection<ConfigOptionDescription> Settings
        {
            get
            {
                return _settings;
            }
            set
            {
                _settings = value;
                NotifyPropertyChanged("Settings");
            }
        }

        public string DeviceConfigurationTitle
        {
            get
            {
                return _deviceConfigurationTitle;
            }
            set
            {
                _deviceConfigurationTitle = value;
                NotifyPropertyChanged("DeviceConfigurationTitle");
            }
        }

        public string ColumnNameLabel
        {
            get
            {
                return _columnNameLabel;
            }
            set
            {
                _columnNameLabel = value;
                NotifyPropertyChanged("ColumnNameLabel");
            }
        }

        public string ColumnValueLabel
        {
            get
            {
                return _columnValueLabel;
            }
            set
            {
                _columnValueLabel = value;
                NotifyPropertyChanged("ColumnValueLabel");
            }
        }

        public string ColumnDescriptionLabel
        {
            get
            {
                return _columnDescriptionLabel;
            }
            set
            {
                _columnDescriptionLabel = value;
                NotifyPropertyChanged("ColumnDescriptionLabel");
            }
        }

        public string ReadInProgressLabel
        {
            get
            {
                return _readInProgressLabel;
            }
            set
            {
                _readInProgressLabel = value;
                NotifyPropertyChanged("ReadInProgressLabel");
            }
        }

        public string WriteInProgressLabel
        {
            get
            {
                return _writeInProgressLabel;
            }
            set
            {
                _writeInProgressLabel = value;
                NotifyPropertyChanged("WriteInProgressLabel");
            }
        }

        public string DoNotUnplugLabel
        {
            get
            {
                return _doNotUnplugLabel;
            }
            set
            {
                _doNotUnplugLabel = value;
                NotifyPropertyChanged("DoNotUnplugLabel");
            }
        }

        public string SaveLabel
        {
            get
            {
                return _saveLabel;
            }
            set
            {
                _saveLabel = value;
                NotifyPropertyChanged("SaveLabel");
            }
        }

        public string CloseLabel
        {
            get
            {
                return _closeLabel;
            }
            set
            {
                _closeLabel = value;
                NotifyPropertyChanged("CloseLabel");
            }
        }

        public bool IsReadInProgress
        {
            get
            {
                return _isReadInProgress;
            }
            set
            {
                _isReadInProgress = value;
                NotifyPropertyChanged("IsReadInProgress");
            }
        }

        public bool IsWriteInProgress
        {
            get
            {
                return _isWriteInProgress;
            }
            set
            {
                _isWriteInProgress = value;
                NotifyPropertyChanged("IsWriteInProgress");
            }
        }

        public string ReadWriteStatus
        {
            get
            {
                return _readWriteStatus;
            }
            set
            {
                _readWriteStatus = value;
                NotifyPropertyChanged("ReadWriteStatus");
            }
        }

        /// <summary>
        /// Save is always enabled; executing it calls WriteConfiguration, which returns once the
        /// write has been started or has failed.
        /// </summary>
        public ICommand ClickSaveCommand
        {
            get
            {
                return _clickSaveCommand ?? (_clickSaveCommand = new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () => WriteConfiguration()
                });
            }
        }

        public ICommand CloseWindowCommand
        {
            get
            {
                // The command parameter is expected to be the window itself; anything that is not
                // a Window becomes null through the as-cast, and CloseWindow then does nothing.
                return _closeWindowCommand ?? (_closeWindowCommand = new DelegateCommandParameterized
                {
                    CanExecuteFunc = () => true,
                    CommandAction = (arg) =>
                    {
                        var window = arg as Window;
                        CloseWindow(window);
                    }
                });
            }
        }
        #endregion // Integration Properties

        #region Local Properties
        /// <summary>
        /// Must be set before ReadConfiguration or WriteConfiguration; its DeviceID is the only
        /// part passed to the updater API.
        /// </summary>
        public Device Device { get; set; }
        #endregion // Local Properties

        /// <summary>
        /// Only labels are prepared here; no device access happens until ReadConfiguration is
        /// called.
        /// </summary>
        public DevConfigViewModel()
        {
            LogWriter.Trace("Entering..");
            InitializeLabels();
            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Title, Close and Save come from the Language message table, while the column headers and
        /// progress texts are fixed English strings.
        /// </summary>
        private void InitializeLabels()
        {
            DeviceConfigurationTitle = Language.Instance.GetMessage(MessageType.DeviceConfigurationTitle);
            ColumnNameLabel = "Name";
            ColumnValueLabel = "Value";
            ColumnDescriptionLabel = "Description";
            CloseLabel = Language.Instance.GetMessage(MessageType.Close);
            SaveLabel = Language.Instance.GetMessage(MessageType.Save);
            DoNotUnplugLabel = "Please do not unplug the device";
            ReadInProgressLabel = "Reading device configuration...";
            WriteInProgressLabel = "Writing device configuration...";
        }

        /// <summary>
        /// Runs in two stages: a synchronous query returns the setting descriptions as JSON, which
        /// become Settings, and then a device query is started whose result arrives in
        /// GetHeadsetConfigurationHandler with context 1. A failure in the first stage returns
        /// before the read flag is ever raised; a null Device only logs an error and leaves all
        /// state unchanged.
        /// </summary>
        public void ReadConfiguration()
        {
            LogWriter.Trace("Entering..");

            try
            {
                if (Device != null)
                {
                    string jsonString = string.Empty;
                    var resultCode = ELLEVIOUpdaterApi.Instance.QueryConfigurationSettings(Device.DeviceID, out jsonString);
                    if (resultCode != 0)
                    {
                        IsReadInProgress = false;
                        ReadWriteStatus = "Read settings failed...";
                        return;
                    }

                    // Settings is assigned before the device query starts so the callback has
                    // items to match the device values against.
                    var configDescription = ConfigDescription.FromJson(jsonString);
                    Settings = configDescription.Settings;

                    // The flag and status are set before the query is started, so a callback that
                    // runs before the call returns has its clearing of the flag left in place
                    // rather than overwritten afterwards.
                    IsReadInProgress = true;
                    ReadWriteStatus = "Read in progress...";
                    resultCode = ELLEVIOUpdaterApi.Instance.QueryHeadsetConfiguration(Device.DeviceID, GetHeadsetConfigurationHandler, 1);
                    // On a nonzero start result this path clears the flag itself instead of
                    // relying on the callback.
                    if (resultCode != 0)
                    {
                        IsReadInProgress = false;
                        ReadWriteStatus = "Read failed...";
                    }
                }
                else
                {
                    LogWriter.Error("Device not set - unable to read configuration.");
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from parsing the description JSON, clears the read
                // flag so closing is no longer blocked; ReadWriteStatus keeps its last text.
                IsReadInProgress = false;
                LogWriter.Error("Exception caught while trying to read device configuration");
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Sends only settings that have a selected option with a non-empty name, so a setting
        /// whose device value matched no option in the last read is left out of the write. For
        /// example, setting A on "On" and setting B with nothing selected produce a set holding
        /// only A. Progress is then reported through two callbacks, one per device and one for the
        /// whole operation.
        /// </summary>
        public void WriteConfiguration()
        {
            LogWriter.Trace("Entering..");

            try
            {
                var configSet = ConfigSet.Empty();
                // Gathering current user settings
                foreach (var setting in Settings)
                {
                    if (setting.SelectedOption != null && !string.IsNullOrEmpty(setting.SelectedOption.Name))
                    {
                        configSet.Add(setting.Name, setting.SelectedOption?.Name ?? string.Empty);
                    }
                }

                // ConfigSet's ToString output is what the API receives as the configuration JSON.
                string jsonConfiguration = configSet.ToString();

                IsWriteInProgress = true;
                ReadWriteStatus = "Write in progress...";
                // The per-device handler only updates the status text; only
                // SetHeadsetConfigurationHandler clears IsWriteInProgress on completion, and a
                // nonzero start result clears it directly below.
                var resultCode = ELLEVIOUpdaterApi.Instance.SetHeadsetConfiguration(Device.DeviceID, jsonConfiguration, SetHeadsetConfigurationByDeviceHandler, SetHeadsetConfigurationHandler, 1, false);
                if (resultCode != 0)
                {
                    IsWriteInProgress = false;
                    ReadWriteStatus = "Write failed...";
                }
            }
            catch (Exception e)
            {
                // Any exception raised above, for example from an unset Device, clears the write
                // flag so closing is no longer blocked; ReadWriteStatus keeps its last text.
                IsWriteInProgress = false;
                LogWriter.Error("Exception caught while trying to write device configuration");
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }

            LogWriter.Trace("Exiting.");
        }

        #region Local Methods

        /// <summary>
        /// Callback for the query started in ReadConfiguration. It clears the read flag first and
        /// sets the status from the result code: success, the SDK partial-success code, or anything
        /// else, which also shows an error dialog. Then, whatever the code, it applies any
        /// non-empty configuration string to the current Settings items.
        /// </summary>
        public void GetHeadsetConfigurationHandler(int resultCode, string configuration, ulong context)
        {
            try
            {
                IsReadInProgress = false;

                // Check result
                if (resultCode == 0)
                {
                    ReadWriteStatus = "Read succeeded...";
                }
                else if (resultCode == (int)SdkErrorCodes.DeviceConfigurationPartialSuccess)
                {
                    ReadWriteStatus = "Read partially succeeded...";
                }
                else
                {
                    ReadWriteStatus = "Read failed...";
                    MessageBox.Show(Language.Instance.GetSdkErrorMessage(resultCode), GlobalInfo.Instance.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // If data was read from device update setting - using data from device to reflect current headset config
                if (!string.IsNullOrEmpty(configuration))
                {
                    // The device reply is a name-value set, and each setting looks up its own name
                    // in it. A missing name yields a default entry whose Key is null, which is
                    // logged rather than applied.
                    var newConfigSet = ConfigSet.FromJsonNameValue(configuration);
                    foreach (var setting in Settings)
                    {
                        var matchingOption = newConfigSet.Settings.FirstOrDefault(s => s.Key == setting.Name);
                        if (matchingOption.Key != null)
                        {
                            // Selects the option whose Name equals the device value, so a value of
                            // "On" picks the option named "On". A value that matches no option
                            // sets SelectedOption to null, and WriteConfiguration later skips that
                            // setting.
                            setting.SelectedOption = setting.Options.FirstOrDefault(o => o.Name.Equals(matchingOption.Value));
                        }
                        else
                        {
                            LogWriter.Error("Matching option not found for " + setting.Name + " setting");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogWriter.Error("Exception caught while trying to handle read device configuration");
                LogWriter.Error(LogWriter.GetExceptionString(exception));
            }
        }

        /// <summary>
        /// Called per device during a write; it reports that device's outcome in the status text
        /// and leaves IsWriteInProgress to the overall handler.
        /// </summary>
        private void SetHeadsetConfigurationByDeviceHandler(int deviceId, int resultCode, ulong context)
        {
            try
            {
                // Check result
                if (resultCode != 0)
                {
                    // If in progress callback is returned with error this will indiciate device that Set failed
                    ReadWriteStatus = $"Write failed for deviceId {deviceId}...";
                }
                else
                {
                    // If in progress callback is returned with success this will indiciate device that Set succeeded
                    ReadWriteStatus = $"Write succeeded for deviceId {deviceId}...";
                }
            }
            catch (Exception exception)
            {
                LogWriter.Error("Exception caught while trying to handle write device configuration per device");
                LogWriter.Error(LogWriter.GetExceptionString(exception));
            }
        }

        /// <summary>
        /// Final callback of a write: it clears the write flag and reports the outcome. On the
        /// partial-success code the counts are shown, so 2 succeeded of 3 attempted reads "2 out of
        /// 3 devices"; any other nonzero code also shows an error dialog with the SDK's localized
        /// message.
        /// </summary>
        private void SetHeadsetConfigurationHandler(int resultCode, int succeededDevicesCount, int attemptedDevicesCount, ulong context)
        {
            try
            {
                IsWriteInProgress = false;

                // Check result
                if (resultCode == 0)
                {
                    ReadWriteStatus = "Write succeeded...";
                }
                else if (resultCode == (int)SdkErrorCodes.DeviceConfigurationPartialSuccess)
                {
                    ReadWriteStatus = $"Write partially succeeded... {succeededDevicesCount} out of {attemptedDevicesCount} devices succeded.";
                }
                else
                {
                    ReadWriteStatus = "Write failed...";
                    MessageBox.Show(Language.Instance.GetSdkErrorMessage(resultCode), GlobalInfo.Instance.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception exception)
            {
                LogWriter.Error("Exception caught while trying to handle write device configuration");
                LogWriter.Error(LogWriter.GetExceptionString(exception));
            }
        }

        private void CloseWindow(Window window)
        {
            if (window != null)
            {
                window.Close();
            }
        }
        #endregion // Local Methods
        #region INotifyPropertyChanged helper methods
        /// <summary>
        /// With no subscribers, the null-conditional call does nothing.
        /// </summary>
        private void NotifyPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion // INotifyPropertyChanged helper methods
    }
}
