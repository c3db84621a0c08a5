/*
 * Keeps the WPF device list for firmware updating in step with attached devices. An observable
 * collection holds one SampleDevice row per attached device, or a single placeholder row when none
 * is shown. A shared UtilityState holds the selection, the localized labels and the toolbar flags.
 * Attach, detach and property events arrive through a mediator and become row add, remove and
 * update calls, each of which runs its work on the UI dispatcher. Choosing a row enables its
 * Update and Configure controls and disables them on the other rows. The Update command starts an
 * SDK upgrade whose status and finished callbacks drive the row's progress display, and FormClose
 * cancels a running upgrade and unregisters everything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using WpfConfigWindow;
using WpfCustomFirmware;
using Messages;
using VelreRia;
using ObsaRio;
using ELLEVIOUtils;
using Updater.Common.ServerInteraction;
using Updater.Common;
using Updater.Common.Enums;
using Updater.Common.Enums.Sdk;
using Updater.Common.Mediator;
using Updater.Common.Mediator.Messages;
using Version = ELLEVIOUtils.Version;
using SdkState = Updater.Common.Enums.Sdk.State;

namespace UpdaterUI.ViewModel
{
    /// <summary>
    /// View model bound by the device list window. It reads device data and runs upgrades through
    /// the ELLEVIOUpdaterApi singleton, where a return code of 0 means success, and it writes every
    /// visible value into SampleDevice rows or the shared UtilityState.
    /// </summary>
    public class DevListViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised after AddDevice selects a newly added row, so the view can bring that row into
        /// view in its grid.
        /// </summary>
        public event Action DataGrid_ScrollIntoView;
        /// <summary>
        /// Raised by FillFormDevice after the other rows' buttons have been disabled, so the view
        /// can redraw the grid.
        /// </summary>
        public event Action InvalidateVisual;

        #region PropertyChanged

        private void FirePropertyChanged(String name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        /// <summary>
        /// RemoveDevice calls BlankForm for a removed selected row only while this is false.
        /// FillFormDevice and the branch of RemoveDevice that empties the list both set it back to
        /// false.
        /// </summary>
        private bool isIgnoreBlankForm = false;
        /// <summary>
        /// When true, FormClose skips the running-upgrade question and the cancel call, and goes
        /// straight to teardown.
        /// </summary>
        public bool isMainExit = false;
        private UtilityState _State;

        /// <summary>
        /// Shared with the view and with the SelectionChanged and ManuallyUpdateFWOptionChanged
        /// callbacks that InitEvents subscribes to. Setting it raises PropertyChanged, so bindings
        /// pick up a replaced State object.
        /// </summary>
        public UtilityState State
        {
            get { return _State; }
            set
            {
                _State = value;
                FirePropertyChanged("State");
            }
        }

        /// <summary>
        /// Rows are added, removed and cleared only inside dispatcher calls, so the bound grid sees
        /// each change on the UI thread.
        /// </summary>
        private ObservableCollection<SampleDevice> _Devices;

        public ObservableCollection<SampleDevice> Devices
        {
            get { return _Devices; }
            set
            {
                _Devices = value;
                FirePropertyChanged("Devices");
            }
        }

        /// <summary>
        /// Set by the constructor only outside design mode, and reset to null by FormClose.
        /// Instance is therefore null in the designer and after the window has closed.
        /// </summary>
        private static DevListViewModel _Instance = null;

        public static DevListViewModel Instance
        {
            get { return DevListViewModel._Instance; }
        }

        private string loadConfigurationTextFile = string.Empty;
        /// <summary>
        /// Built from the application base directory at construction. For a base directory of
        /// C:\App\ this gives C:\App\offline\release-notes.
        /// </summary>
        private string releaseNotesOfflinePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "offline", "release-notes");

        /// <summary>
        /// State and Devices are created before the design-mode check, so bindings have objects
        /// even in the designer. InitEvents must run after State exists, because it subscribes to
        /// State's events.
        /// </summary>
        public DevListViewModel()
        {
            RenriVel.LogWriter.Trace("Entering..");          
            State = new UtilityState(this);
            Devices = new ObservableCollection<SampleDevice>();
            // In the designer this is true, so no mediator registration happens and the static
            // Instance stays unset.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
              InitEvents();
              _Instance = this;
            }
            RenriVel.LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Marks the updater form as open and subscribes to SDK device events and to the State
        /// callbacks. ClearEvents undoes each of these steps.
        /// </summary>
        private void InitEvents()
        {
            RenriVel.LogWriter.Trace("Entering..");                      
            GlobalInfo.Instance.IsUpdaterFormOpened = true;
            Mediator<SdkDeviceEventMessage>.Instance.Register(this,this.HandleSdkDeviceEvent);
            State.SelectionChanged += new Action<SampleDevice>(SelectionChanged);
            State.ManuallyUpdateFWOptionChanged += new Action<bool>(ManuallyUpdateFWOptionChanged);
            RenriVel.LogWriter.Trace("Exiting.");
        }

        private void ClearEvents()
        {
            RenriVel.LogWriter.Trace("Entering..");            
            GlobalInfo.Instance.IsUpdaterFormOpened = false;
            Mediator<SdkDeviceEventMessage>.Instance.Unregister(this);
            // Removing a freshly created delegate still detaches the handler, because delegate
            // equality compares the target object and the method.
            State.SelectionChanged -= new Action<SampleDevice>(SelectionChanged);
            State.ManuallyUpdateFWOptionChanged -= new Action<bool>(ManuallyUpdateFWOptionChanged);
            RenriVel.LogWriter.Trace("Exiting.");
        }

        #region public methods
        /// <summary>
        /// Blocks the caller until the dispatcher has run the whole fill. Nested Dispatcher.Invoke
        /// calls made from inside it run inline on the UI thread. The fill order is: reset the
        /// form, apply the common toolbar state, load the labels, then rebuild the rows.
        /// </summary>
        public void InitializeUpdatePage()
        {
            Action action = () =>
            {
                RenriVel.LogWriter.Trace("Entering..");
                RenriVel.LogWriter.Info("USER ACTION: ElbeTec Updater form opened");
                try
                {
                    this.BlankForm();
                    this.FillFormCommon();
                    this.InitializeStateStrings();
                    string serializedAvailableDevicesArray;
                    var ret = ELLEVIOUpdaterApi.Instance.GetSerializedAvailableDevices(out serializedAvailableDevicesArray);
                    // 0 is the success code for every ELLEVIOUpdaterApi call used here. On failure,
                    // the rows already in the list are kept rather than cleared.
                    if (ret == 0)
                    {
                        Device[] devices = SerializationHelper.DeserializeXmlString<Device[]>(serializedAvailableDevicesArray);
                        Devices.Clear();
                        foreach (var device in devices)
                        {
                            // AddDevice selects each row as it adds it, so after the loop the last
                            // device in the array is the selected row.
                            this.AddDevice(device);
                        }
                    }
                    // Covers both an empty device array and an API failure on an empty list. The
                    // grid then shows a placeholder row instead of nothing.
                    if (Devices.Count < 1)
                    {
                        RenriVel.LogWriter.Debug("add default device");
                        this.AddDefaultDevice();
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            };
            // Exceptions are caught inside the action, so Invoke itself does not throw for
            // failures in the fill steps.
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Loads every label shown by the window from the Language table. The ViewNote label reuses
        /// the ReleaseNote message.
        /// </summary>
        private void InitializeStateStrings()
        {
            State.FileString = Language.Instance.GetMessage(MessageType.File);
            State.ExitString = Language.Instance.GetMessage(MessageType.Exit);
            State.OptionsString = Language.Instance.GetMessage(MessageType.Options);
            State.CheckCurrentVersionString = Language.Instance.GetMessage(MessageType.CheckCurrentVersion);
            State.CheckLatestVersionString = Language.Instance.GetMessage(MessageType.CheckLatestVersion);
            State.BrowseFirmwareFileString = Language.Instance.GetMessage(MessageType.BrowseFirmwareFile);
            State.ConfigureDeviceString = Language.Instance.GetMessage(MessageType.ConfigureDevice);
            State.HeadsetConfigurationString = Language.Instance.GetMessage(MessageType.HeadsetConfiguration);
            State.SaveConfigurationString = Language.Instance.GetMessage(MessageType.SaveConfiguration);
            State.LoadConfigurationString = Language.Instance.GetMessage(MessageType.LoadConfiguration);
            State.FirmwareUpdateOptionString = Language.Instance.GetMessage(MessageType.FirmwareUpdateOption);
            State.OnceAWeekString = Language.Instance.GetMessage(MessageType.OnceAWeek);
            State.OnceAMonthString = Language.Instance.GetMessage(MessageType.OnceAMonth);
            State.DailyString = Language.Instance.GetMessage(MessageType.Daily);
            State.ManuallyString = Language.Instance.GetMessage(MessageType.Manually);
            State.BackupOptionString = Language.Instance.GetMessage(MessageType.BackupOption);
            State.OnString = Language.Instance.GetMessage(MessageType.On);
            State.OffString = Language.Instance.GetMessage(MessageType.Off);
            State.SetFirmwareUpdatesFolderString = Language.Instance.GetMessage(MessageType.SetFirmwareUpdatesFolder);
            State.NameString = Language.Instance.GetMessage(MessageType.Name);
            State.CurrentVersionString = Language.Instance.GetMessage(MessageType.CurrentVersion);
            State.CheckVersionString = Language.Instance.GetMessage(MessageType.CheckVersion);
            State.LatestVersionString = Language.Instance.GetMessage(MessageType.LatestVersion);
            State.ReleaseNoteString = Language.Instance.GetMessage(MessageType.ReleaseNote);
            State.ImportantInfoString = Language.Instance.GetMessage(MessageType.ImportantInfo);
            State.ViewNoteString = Language.Instance.GetMessage(MessageType.ReleaseNote);
            State.UpdateString = Language.Instance.GetMessage(MessageType.Update);
            State.ConfigureString = Language.Instance.GetMessage(MessageType.Configure);
            State.NoDeviceFoundString = Language.Instance.GetMessage(MessageType.NoDeviceFound);
            State.NAString = Language.Instance.GetMessage(MessageType.NA);
            State.CustomFirmwareTitle = Language.Instance.GetMessage(MessageType.CustomFirmwareTitle);
            State.ExitCustomFirmwareHeader = Language.Instance.GetMessage(MessageType.ExitCustomFirmware);
            State.ModifyCustomFirmware = Language.Instance.GetMessage(MessageType.ModifyCustomFirmware);
            State.AddCustomFirmware = Language.Instance.GetMessage(MessageType.AddCustomFirmware);
            // The custom firmware header starts with the Add text, and its exit item starts
            // collapsed.
            State.CustomFirmwareHeader = State.AddCustomFirmware;
            State.ExitCustomFirmwaret_Visibility = Visibility.Collapsed; 
            State.IsCustomFirmwareEnabled = WpfCustomFirmware.CustomFirmwareModel.Instance.IsEnabled;
            // The title reflects whether custom firmware is enabled at this moment. ExitCommand
            // and WpfCustomFirmwareClosed change it later.
            State.ElbeTecUpdaterMode = State.IsCustomFirmwareEnabled ? Language.Instance.GetMessage(MessageType.ElbeTecUpdaterCustomMode) : Language.Instance.GetMessage(MessageType.ElbeTecUpdater);
        }
        #endregion public methods

        #region event handlers

        /// <summary>
        /// Each target method marshals its own work onto the dispatcher, so this handler can be
        /// called from a non-UI thread. An unknown event type throws back to the mediator, because
        /// nothing here catches it.
        /// </summary>
        private void HandleSdkDeviceEvent(SdkDeviceEventMessage msg)
        {
          switch (msg.Type)
          {
            case SdkDeviceEventMessage.SdkDeviceEventType.Attached:
              AddDevice(msg.Device);
              break;
            case SdkDeviceEventMessage.SdkDeviceEventType.Detached:
              RemoveDevice(msg.Device);
              break;
            case SdkDeviceEventMessage.SdkDeviceEventType.PropertiesUpdated:
              UpdateDevice(msg.Device);
              break;
            default:
              throw new NotImplementedException("Unknown SdkDeviceEventMessage received");
          }
        }

        #region update command

        /// <summary>
        /// A new DelegateCommand is built on each get, and it can always execute. The action
        /// confirms that the selected row still exists, then either offers a newer product version
        /// or asks before starting a device upgrade.
        /// </summary>
        public ICommand UpdateCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = () =>
                    {
                        RenriVel.LogWriter.Trace("Entering..");
                        try
                        {
                            RenriVel.LogWriter.Info("USER ACTION: Update button clicked");
                            if (!IsSelectedDeviceRowNull())
                            {
                                // Finds the selected device again in Devices by DeviceID. If the
                                // device was removed in the meantime, the user sees "Device not
                                // found" and nothing starts.
                                SampleDevice SelectedDeviceRow = Devices.FirstOrDefault(d => d.Device.DeviceID == State.SelectedDevice.Device.DeviceID);
                                if (SelectedDeviceRow != null)
                                {
                                    State.lbWarning_Visibility = Visibility.Hidden;
                                    State.lbWarning_Text = string.Empty;
                                }
                                else
                                {
                                    RenriVel.LogWriter.Error(string.Format("Cannot find the device with device Id = {0}", State.SelectedDevice?.Device?.DeviceID));
                                    MessageBox.Show("Device not found", GlobalInfo.Instance.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
                                    return;
                                }

                                // When a newer product version is available, no device upgrade
                                // starts in either answer. Yes downloads and installs that
                                // version, and No resets the form and the row's progress state.
                                if (VersionChecker.Instance.CheckForUpdates(true))
                                {
                                    RenriVel.LogWriter.Debug("show NewProductVersionAvailableQuestion");
                                    if (MessageBox.Show(string.Format(Language.Instance.GetMessage(MessageType.NewProductVersionAvailableQuestion), GlobalInfo.Instance.ProductName
                                          , VersionChecker.Instance.AvailableUpdate.VersionString), GlobalInfo.Instance.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                                    {
                                        RenriVel.LogWriter.Debug("Yes install new version");
                                        VersionChecker.Instance.DownloadAndInstallLatestUpdate(CancellationToken.None);
                                    }
                                    else
                                    {
                                        this.BlankForm();
                                        RenriVel.LogWriter.Debug("No install new version");
                                        SelectedDeviceRow.progressBarDFU_Visibility = Visibility.Hidden;
                                        SelectedDeviceRow.IsUpgrading = false;
                                    }
                                }
                                else
                                {                
                                    RenriVel.LogWriter.Debug("show DFUQuestion");
                                    if (MessageBox.Show(String.Format(Language.Instance.GetMessage(MessageType.DFUQuestion), State.SelectedDevice.Name_Text),
                                        GlobalInfo.Instance.ProductName, MessageBoxButton.YesNo) == MessageBoxResult.No)
                                    {
                                        this.BlankForm();
                                        RenriVel.LogWriter.Debug("No");
                                        SelectedDeviceRow.progressBarDFU_Visibility = Visibility.Hidden;
                                        SelectedDeviceRow.IsUpgrading = false;
                                      return;
                                    }
                              
                                    RenriVel.LogWriter.Debug("Yes, start update");
                                    // The row is marked as upgrading before StartUpgrade.
                                    // UpdateStatusHandler then skips its Starting setup branch
                                    // for upgrades started from this button.
                                    SelectedDeviceRow.IsUpgrading = true;
                                    // IsUpgrading is set just before this call, so
                                    // SetEnabledUpdateButton disables the row's Update button
                                    // whatever its versions are.
                                    SetEnabledUpdateButton(SelectedDeviceRow, false);
                                    SelectedDeviceRow.progressBarDFU_Visibility = Visibility.Visible;
                                    SelectedDeviceRow.lbDfuStatusDescription_Visibility = Visibility.Visible;
                                    SelectedDeviceRow.lbDfuStatusDescription_Text = Language.Instance.GetMessage(MessageType.Initializing);
                                    State.lbWarning_Visibility = Visibility.Visible;
                                    // The warning names the device, so the user is told which
                                    // headset not to disconnect while the upgrade runs.
                                    State.lbWarning_Text = string.Format(Language.Instance.GetMessage(MessageType.DFUWarning), State.SelectedDevice.Name_Text);

                                    // A custom firmware file path is passed only when the custom
                                    // firmware settings match this device. Otherwise null is
                                    // passed.
                                    string path = CheckCustomFirmwareForCurrentDevice(CustomFirmwareModel.Instance, State.SelectedDevice) ? CustomFirmwareModel.Instance.FirmarePath : null;
                                    // The third argument is a context value of 1. Both handlers
                                    // receive a context argument, but neither of them reads it.
                                    int result = ELLEVIOUpdaterApi.Instance.StartUpgrade(State.SelectedDevice.Device.DeviceID, UpdateStatusHandler, UpdateFinishedHandler,
                                        1ul, path, false);

                                    // A nonzero start code is shown in a message box together with
                                    // that code.
                                    if (result != 0)
                                    {
                                        MessageBox.Show(string.Format("Unable to start an upgrade, error code is {0}", result), GlobalInfo.Instance.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
                                    }
                                }                            
                            }
                            else
                            {
                                RenriVel.LogWriter.Warn("SelectedDeviceRow is null");
                            }
                        }
                        catch (Exception excp)
                        {
                            RenriVel.LogWriter.Error("Exception caught while trying to start device upgrade");
                            RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                        }
                        RenriVel.LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        /// <summary>
        /// SDK status callback for one device. It finds the row by deviceID, sets up the progress
        /// display if needed, copies percent into the progress bar and picks a status label from
        /// the state. If no row matches, it only logs an error.
        /// </summary>
        private void UpdateStatusHandler(Int32 deviceID, Int32 state, Int32 eventType,Int32 percent, UInt64 context)
        {
            try
            {
                SampleDevice SelectedDeviceRow = Devices.FirstOrDefault(d => d.Device.DeviceID == deviceID);
                if (SelectedDeviceRow!= null)
                {
                    // The SDK reports its state as an integer, which is cast to SdkState here. An
                    // Idle status returns before any change is made, unless it is handled by the
                    // Starting setup branch.
                    SdkState upgradeState = (SdkState)state;
                    // A Starting status for a row not yet marked as upgrading sets up the
                    // same progress display the Update button would, so upgrades started by other
                    // paths are shown too.
                    if (!SelectedDeviceRow.IsUpgrading && upgradeState == SdkState.Starting)
                    {
                        SelectedDeviceRow.progressBarDFU_Visibility = Visibility.Visible;
                        SelectedDeviceRow.lbWarning_Visibility = Visibility.Visible;
                        SelectedDeviceRow.lbDfuStatusDescription_Visibility = Visibility.Visible;
                        SelectedDeviceRow.IsUpgrading = true;
                        SetEnabledUpdateButton(SelectedDeviceRow, false);
                    }
                    else if(upgradeState == SdkState.Idle)
                    {
                        return;
                    }
                    // Every state that gets this far updates the progress bar, including states
                    // that have no label case below. For example, Downloading with percent 40 sets
                    // the bar to 40 and shows the DFUStarted text.
                    SelectedDeviceRow.progressBarDFU_Value = percent;
                    // States without a case keep the label from the previous status.
                    switch (upgradeState)
                    {
                        case SdkState.Reconfiguring:        
                            SelectedDeviceRow.lbDfuStatusDescription_Text = Language.Instance.GetMessage(MessageType.PreparingFirmwareFile);
                            break;
                        case SdkState.Downloading:
                            SelectedDeviceRow.lbDfuStatusDescription_Text = Language.Instance.GetMessage(MessageType.DFUStarted);
                            break;
                        case SdkState.Verifying:
                            SelectedDeviceRow.lbDfuStatusDescription_Text = Language.Instance.GetMessage(MessageType.DFUVerifying);
                            SelectedDeviceRow.lbBytes_Visibility = Visibility.Visible;
                            // Only the Verifying state shows the bytes label, which uses the
                            // Percent message.
                            SelectedDeviceRow.lbBytes_Text = Language.Instance.GetMessage(MessageType.Percent);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    RenriVel.LogWriter.Error(string.Format("Cannot find the device with device Id = {0}", deviceID));
                }                
            }
            catch (Exception excp)
            {
                RenriVel.LogWriter.Error("Exception caught while trying to handle device update status event");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
            }
        }

        /// <summary>
        /// SDK completion callback. It resets every row marked as upgrading, not just the finished
        /// device. It then reports success or failure through the warning label, a message box on
        /// failure, and a tray tooltip.
        /// </summary>
        private void UpdateFinishedHandler(Int32 resultCode, string serializedDevice, UInt64 context)
        {
            try
            {
                Device device = SerializationHelper.DeserializeXmlString<Device>(serializedDevice);
                string name = device.Name;
                // The fallback name is read before the loop below clears IsUpgrading, because the
                // loop removes the flag that this lookup depends on. With an empty returned name
                // and an upgrading row named X, the tooltip reads "X upgrade complete". With no
                // name at all it reads "Device upgrade complete".
                name = string.IsNullOrEmpty(name) ? Devices.FirstOrDefault(d => d.IsUpgrading)?.Device.Name : name;
                foreach (SampleDevice row in Devices.Where(d => d.IsUpgrading))
                {
                    row.progressBarDFU_Visibility = Visibility.Hidden;
                    row.lbBytes_Visibility = Visibility.Hidden;
                    row.lbBytes_Text = string.Empty;
                    row.IsUpgrading = false;
                    // IsUpgrading is cleared first, because SetEnabledUpdateButton keeps the
                    // button disabled while that flag is set.
                    SetEnabledUpdateButton(row, true);
                }

                if (resultCode == 0) 
                {
                    State.lbWarning_Text = Language.Instance.GetMessage(MessageType.DFUSuccess);
                    ToolTipManager.Instance.ShowToolTipMessage((string.IsNullOrEmpty(name) ? "Device" : name) + " upgrade complete", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                }
                else
                {
                    State.lbWarning_Text = Language.Instance.GetMessage(MessageType.UnableToCommunicateWithHeadset);
                    // GetSdkErrorMessage turns the result code into the message shown in the box.
                    // The warning label gets the generic headset communication text.
                    MessageBox.Show(Language.Instance.GetSdkErrorMessage(resultCode),GlobalInfo.Instance.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);                  
                    ToolTipManager.Instance.ShowToolTipMessage((string.IsNullOrEmpty(name) ? "Device" : name) + " upgrade failed", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                }         
            }
            catch (Exception excp)
            {
                RenriVel.LogWriter.Error("Exception caught while trying to handle device update finished event");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
            }
        }

        /// <summary>
        /// Builds one row from an SDK Device: parsed current version, latest version from the API,
        /// device image, and a tooltip when newer firmware exists. It then appends the row and,
        /// when isSelect is true, makes it the selected row.
        /// </summary>
        private void AddDevice(Device device, bool isSelect = true)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    RenriVel.LogWriter.Trace("Entering..");  
                    string currentVersion = "N/A";
                  
                    // The current version shows "N/A" unless the parsed FWVersion passes the
                    // Version.IsNullOrEmpty test.
                    var curFW = new Version(device.FWVersion);
                    if (!Version.IsNullOrEmpty(curFW))
                    {                    
                        currentVersion = curFW.StringVersion;
                        RenriVel.LogWriter.Debug("CurrentVersion = " + currentVersion);
                    }

                    string latestVersion = "N/A";
                    string firmwareVersion;
                    // Latest version stays "N/A" when the call fails or returns an empty string.
                    if (ELLEVIOUpdaterApi.Instance.GetLatestFirmwareVersion(device.DeviceID, out firmwareVersion) == 0 && !string.IsNullOrEmpty(firmwareVersion))
                    {
                        latestVersion = firmwareVersion;
                        RenriVel.LogWriter.Debug("latestVersion = " + latestVersion);
                    }
                    else
                    {
                        RenriVel.LogWriter.Debug("latestVersion is N/A");
                    }
                  
                    //Удаляем строку "No device found"
                    if (Devices.Count > 0)
                    {
                        // Only the last row is checked for the placeholder. Within this class the
                        // placeholder is only ever added to an empty list, so when present it is
                        // the single row.
                        if(Devices.Last().IsDefaultDevice)
                        {
                            Devices.Clear();
                        }
                    }                  

                    // The default device image is used unless GetHeadsetImage returns 0.
                    BitmapSource img = BitmapHelper.DefaultDevice();
                    byte[] jpegArray;
                    int ret = -1;
                    ret = ELLEVIOUpdaterApi.Instance.GetHeadsetImage(device.DeviceID, out jpegArray);
                    if (ret == 0) //Other images for different devices
                    {
                        img = BitmapHelper.ToBitmapSource(jpegArray);
                    }
                    else
                    {
                        RenriVel.LogWriter.Debug(String.Format("Failed to get device image for device Id = {0}, error code is {1}", device.DeviceID, ret));
                    }
                  
                    SampleDevice rowSampleDevice = new SampleDevice()
                    {
                        Name_Text = device.Name,
                        CurrentVersion_Text = currentVersion,
                        btnCurrentVersion_Visibility = true,
                        LatestVersion_Text = latestVersion,
                        Image = img,
                        IsActive = true,
                        Device = device,
                        IsDefaultDevice = false,
                        IsShowMessage = false,
                    };

                    // The string comparison skips the version check when both texts are identical,
                    // for example both "N/A". Otherwise Version.IsVersionUpdated decides whether
                    // the new-firmware tooltip appears.
                    if (!string.Equals(rowSampleDevice.CurrentVersion_Text, rowSampleDevice.LatestVersion_Text)
                        && Version.IsVersionUpdated(rowSampleDevice.CurrentVersion_Text, rowSampleDevice.LatestVersion_Text)) 
                    {
                        RenriVel.LogWriter.Debug("Show NewFirmwareIsAvailableFor message");
                        ToolTipManager.Instance.ShowToolTipMessage(String.Format(Language.Instance.GetMessage(MessageType.NewFirmwareIsAvailableFor), rowSampleDevice.Device.Name), Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);                      
                    }
                 
                    if (string.IsNullOrEmpty(rowSampleDevice.LatestVersion_Text))
                    {
                        RenriVel.LogWriter.Debug("Hide btnReleaseNote");
                        rowSampleDevice.btnReleaseNote_Visibility = false;
                    }
                    else
                    {
                        RenriVel.LogWriter.Debug("Show btnReleaseNote");
                        rowSampleDevice.btnReleaseNote_Visibility = true;
                    }
                  
                    Devices.Add(rowSampleDevice);
                    if (isSelect)
                    {
                        RenriVel.LogWriter.Debug("isSelect = true");
                        // Selecting the new row changes State.SelectedDevice, and the scroll event
                        // then lets the view bring that row into view.
                        State.SelectedDevice = Devices.Last();
                        DataGrid_ScrollIntoView?.Invoke();
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            });
        }
        #endregion update command

        #region default view
        /// <summary>
        /// Adds the placeholder row: empty name, "N/A" versions, inactive, and no enabled buttons.
        /// It also disables the toolbar version and configure items, since no device row exists to
        /// act on.
        /// </summary>
        public void AddDefaultDevice()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    RenriVel.LogWriter.Trace("Entering..");
                    Devices.Add(new SampleDevice()
                    {
                        Name_Text = String.Empty,
                        CurrentVersion_Text = "N/A",
                        btnCurrentVersion_Visibility = false,
                        btnLatestVersion_Visibility = false,
                        LatestVersion_Text = "N/A",
                        IsActive = false,
                        btnUpdate_IsEnabled = false,
                        IsDefaultDevice = true,
                        btnReleaseNote_Visibility = false
                    });
                    State.CheckCurrentVersionToolStrip_IsEnabled = false;
                    State.CheckLatestVersionToolStrip_IsEnabled = false;
                    State.ConfigureButtonToolStrip_IsEnabled = false;
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            });
        }

        /// <summary>
        /// Removes the row that matches a detached device. It clears the form if that row was
        /// selected, and shows a disconnect tooltip for Connect and HadsetReceiverLink modes. It
        /// then either restores the placeholder or selects the last remaining row.
        /// </summary>
        private void RemoveDevice(Device device, bool isSilentRemove = false)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    RenriVel.LogWriter.Trace("Entering..");
                    RenriVel.LogWriter.Debug("isSilentRemove = " + isSilentRemove.ToString());
                    // The placeholder and rows without a Device are skipped. A row matches when
                    // either its DeviceID or its DeviceLocation equals that of the event's device,
                    // so one matching value is enough.
                    SampleDevice row = Devices.FirstOrDefault(x => { return !IsDeviceRowNull(x) && !x.IsDefaultDevice
                        && (device.DeviceID.Equals(x.Device.DeviceID)
                         || device.DeviceProperties.DeviceLocation.Equals(x.Device.DeviceProperties.DeviceLocation)); });
                    if (row != null)
                    {
                        RenriVel.LogWriter.Debug("isFound = true");
                      
                        // The selection test compares row references, and it decides whether
                        // BlankForm runs after the removal.
                        bool isSelectedDeviceRow = false;
                        if (!IsSelectedDeviceRowNull())
                        {
                          if (State.SelectedDevice == row)
                          {
                            isSelectedDeviceRow = true;
                          }
                        }
                        Devices.Remove(row);
                        if (!isIgnoreBlankForm & isSelectedDeviceRow)
                        {
                          BlankForm();
                        }
                      
                        // The same disconnect tooltip is shown in the not-found branch below.
                        // Devices in these modes therefore produce it whether or not a row was
                        // found.
                        if (device.DeviceProperties.Mode == ModeType.Connect || device.DeviceProperties.Mode == ModeType.HadsetReceiverLink)
                        {
                          RenriVel.LogWriter.Debug("Show DisconnectDFUMode message");
                          ToolTipManager.Instance.ShowToolTipMessage(String.Format(Language.Instance.GetMessage(MessageType.DisconnectDFUMode), device.Name), Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                        }                     

                        // An emptied list gets the placeholder back. Otherwise the last row
                        // becomes selected, unless isSilentRemove is set; the mediator path leaves
                        // that flag at its default of false.
                        if (Devices.Count == 0)
                        {
                            RenriVel.LogWriter.Debug("Add default device");
                            AddDefaultDevice();
                            isIgnoreBlankForm = false;
                        }
                        else
                        {
                            if (!isSilentRemove)
                            {                           
                                State.SelectedDevice = Devices.Last();                            
                            }
                        }
                    }
                    else
                    {
                        RenriVel.LogWriter.Debug("!isFound");
                        if (device.DeviceProperties.Mode == ModeType.Connect || device.DeviceProperties.Mode == ModeType.HadsetReceiverLink)
                        {
                          RenriVel.LogWriter.Debug("Show DisconnectDFUMode message");
                          ToolTipManager.Instance.ShowToolTipMessage(String.Format(Language.Instance.GetMessage(MessageType.DisconnectDFUMode), device.Name), Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                        }
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            });
        }

        /// <summary>
        /// Refreshes a matched row after a PropertiesUpdated event: image, latest version, name,
        /// current version and Device. It then re-evaluates the row's Update and Configure
        /// controls. The same ID-or-location match as RemoveDevice is used.
        /// </summary>
        public void UpdateDevice(Device device)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    RenriVel.LogWriter.Trace("Entering..");
                    SampleDevice row = Devices.FirstOrDefault(x => { return !IsDeviceRowNull(x) && !x.IsDefaultDevice
                        && (device.DeviceID.Equals(x.Device.DeviceID)
                         || device.DeviceProperties.DeviceLocation.Equals(x.Device.DeviceProperties.DeviceLocation)); });
                    if (row != null)
                    {
                        RenriVel.LogWriter.Debug("isFound = true");

                        BitmapSource img = BitmapHelper.DefaultDevice();
                        byte[] jpegArray;
                        int ret = -1;
                        ret = ELLEVIOUpdaterApi.Instance.GetHeadsetImage(device.DeviceID, out jpegArray);
                        if (ret == 0) //Other images for different devices
                        {
                            img = BitmapHelper.ToBitmapSource(jpegArray);
                        }
                        else
                        {
                            RenriVel.LogWriter.Debug(String.Format("Failed to get device image for device Id = {0}, error code is {1}", device.DeviceID, ret));
                        }

                        string latestVersion = "N/A";
                        string firmwareVersion;
                        if (ELLEVIOUpdaterApi.Instance.GetLatestFirmwareVersion(device.DeviceID, out firmwareVersion) == 0 && !string.IsNullOrEmpty(firmwareVersion))
                        {
                          latestVersion = firmwareVersion;
                          RenriVel.LogWriter.Debug("LatestVersion = " + latestVersion);
                        }
                        else
                        {
                          RenriVel.LogWriter.Debug("LatestVersion is N/A");
                        }

                        row.Name_Text = device.Name;
                        // Unlike AddDevice, this takes FWVersion exactly as received, without the
                        // Version parsing step.
                        row.CurrentVersion_Text = device.FWVersion;
                        // When custom firmware matches this row, the latest column shows the
                        // CustomFirmwareSet text instead of the fetched version.
                        if (CheckCustomFirmwareForCurrentDevice(CustomFirmwareModel.Instance, row))
                        {
                            row.LatestVersion_Text = Language.Instance.GetMessage(MessageType.CustomFirmwareSet);
                        }
                        else
                        {
                            row.LatestVersion_Text = latestVersion;
                        }
                        row.Image = img;
                        // Device is replaced after the comparisons above, so later lookups by ID
                        // use the updated device's values.
                        row.Device = device;

                        // Both setters read the version texts written just above. Configure is
                        // enabled only if this row is also the selected one.
                        SetEnabledUpdateButton(row, true);
                        SetEnabledConfigureItem(row, true);
                    }
                    else
                    {
                        RenriVel.LogWriter.Trace("!isFound");
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            });
        }

        /// <summary>
        /// Reacts to State's selection callback by filling the form for that row.
        /// </summary>
        private void SelectionChanged(SampleDevice selectedDeviceRow)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    RenriVel.LogWriter.Trace("Entering..");
                    // A null row or a row no longer in the list gives -1 and is ignored before
                    // IsDefaultDevice is read. The placeholder is ignored as well.
                    if (Devices.IndexOf(selectedDeviceRow) != -1 && !selectedDeviceRow.IsDefaultDevice)
                    {
                        FillFormDevice(selectedDeviceRow);
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            });
        }

        #endregion default view

        #region fill form

        /// <summary>
        /// Runs on the dispatcher and only writes trace entries. Callers use it as the reset step
        /// before refilling or after a declined update.
        /// </summary>
        private void BlankForm()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    RenriVel.LogWriter.Trace("Entering..");
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            });
        }

        /// <summary>
        /// Makes the grid hit-testable again and shows the toolbar check-latest item only when
        /// FirmwareCheckOption is 0. The helper it calls also disables that item in both branches.
        /// </summary>
        private void FillFormCommon()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    RenriVel.LogWriter.Trace("Entering..");
                    State.DataGrid_IsHitTestVisible = true;
                    if (State.FirmwareCheckOption == 0)
                    {
                        SetVisibilityCheckLatestVersionToolStripItem(Visibility.Visible);
                    }
                    else
                    {
                        SetVisibilityCheckLatestVersionToolStripItem(Visibility.Collapsed);
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            });
        }

        /// <summary>
        /// With isSelect true, the row becomes the active one: other rows lose Update and
        /// Configure, and this row gets its latest version, buttons and toolbar items. With
        /// isSelect false, only the row's version and info buttons are refreshed. Both paths treat
        /// custom firmware rows differently.
        /// </summary>
        private void FillFormDevice(SampleDevice device, bool isSelect = true)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (!IsDeviceRowNull(device))
                    {
                        RenriVel.LogWriter.Trace("Entering..");
                        RenriVel.LogWriter.Debug("isSelect = " + isSelect.ToString());                
                        // Every other row is disabled first, using Except with a one-row array,
                        // before this row is enabled. SetEnabledConfigureItem writes the shared
                        // toolbar flag, so the selected row's result is the one that remains.
                        if (isSelect)
                        {   
                            // enable / disable controls for selected / non-selected devices
                            foreach (SampleDevice row in Devices.Except(new SampleDevice[]{device}))
                            {
                                SetEnabledConfigureItem(row, false);
                                SetEnabledUpdateButton(row, false);
                            }
                            this.InvalidateVisual?.Invoke();

                            // For a custom firmware match, the latest-version controls are
                            // disabled and the release note and info buttons are hidden, because
                            // the fetched version does not apply.
                            if (!CheckCustomFirmwareForCurrentDevice(CustomFirmwareModel.Instance, device))
                            {
                                State.CheckLatestVersionToolStrip_IsEnabled = true;
                                device.btnLatestVersion_IsEnabled = true;

                                string latestVersion = "N/A";
                                string firmwareVersion;
                                if (ELLEVIOUpdaterApi.Instance.GetLatestFirmwareVersion(device.Device.DeviceID, out firmwareVersion) == 0 && !string.IsNullOrEmpty(firmwareVersion))
                                {
                                  latestVersion = firmwareVersion;
                                  RenriVel.LogWriter.Debug("LatestVersion = " + latestVersion);
                                }
                                else
                                {
                                  RenriVel.LogWriter.Debug("LatestVersion is N/A");
                                }
                                device.LatestVersion_Text = latestVersion;

                                // The release note button is shown only when the row has a
                                // ReleaseNoteLink. The info button follows IsShowMessage, which
                                // AddDevice sets to false.
                                device.btnReleaseNote_Visibility = !string.IsNullOrEmpty(device.ReleaseNoteLink);
                                device.btnImportantInfo_Visibility = device.IsShowMessage;
                            }
                            else
                            {
                                State.CheckLatestVersionToolStrip_IsEnabled = false;
                                device.btnLatestVersion_IsEnabled = false;
                                device.LatestVersion_Text = Language.Instance.GetMessage(MessageType.CustomFirmwareSet);
                                device.btnReleaseNote_Visibility = false;
                                device.btnImportantInfo_Visibility = false;
                            }

                            // These run after LatestVersion_Text is set, because both setters
                            // compare it with CurrentVersion_Text.
                            SetEnabledUpdateButton(device, true);
                            SetEnabledConfigureItem(device, true);
                            State.CheckCurrentVersionToolStrip_IsEnabled = true;
                            SetVisibilityCheckLatestVersionItem(device, Visibility.Visible);
                        }
                        else
                        {                       
                            // Non-selected rows keep their buttons as they are. Only their version
                            // text and info buttons are refreshed.
                            device.btnCurrentVersion_Visibility = true;                        
                            if (!CheckCustomFirmwareForCurrentDevice(CustomFirmwareModel.Instance, device))
                            {
                                string latestVersion = "N/A";
                                string firmwareVersion;
                                if (ELLEVIOUpdaterApi.Instance.GetLatestFirmwareVersion(device.Device.DeviceID, out firmwareVersion) == 0 && !string.IsNullOrEmpty(firmwareVersion))
                                {
                                  latestVersion = firmwareVersion;
                                  RenriVel.LogWriter.Debug("LatestVersion = " + latestVersion);
                                }
                                else
                                {
                                  RenriVel.LogWriter.Debug("LatestVersion is N/A");
                                }
                                device.LatestVersion_Text = latestVersion;

                                device.btnReleaseNote_Visibility = !string.IsNullOrEmpty(device.ReleaseNoteLink);
                                device.btnImportantInfo_Visibility = device.IsShowMessage;
                            }
                            else
                            {
                                device.LatestVersion_Text = Language.Instance.GetMessage(MessageType.CustomFirmwareSet);
                                device.btnReleaseNote_Visibility = false;
                                device.btnImportantInfo_Visibility = false;
                            }
                        }
                        isIgnoreBlankForm = false;
                    }
                    else
                    {
                        RenriVel.LogWriter.Warn("device is null");
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            });
        }

        /// <summary>
        /// Shows or hides the check-latest button on every row, but only when the last row is not
        /// the placeholder. The toolbar item takes the same visibility either way. DeviceRow is
        /// used only for the null check.
        /// </summary>
        private void SetVisibilityCheckLatestVersionItem(SampleDevice DeviceRow, Visibility visibility)
        {
            Action action = () =>
            {
                try
                {
                    RenriVel.LogWriter.Trace("Entering..");
                    if (!IsDeviceRowNull(DeviceRow))
                    {
                        if (Devices.Count > 0 && !Devices.Last().IsDefaultDevice)
                        {
                            foreach (SampleDevice row in Devices)
                            {
                                if (visibility == Visibility.Visible)
                                {
                                    row.btnLatestVersion_Visibility = true;
                                }
                                else
                                {
                                    row.btnLatestVersion_Visibility = false;
                                }
                            }
                        }
                        State.CheckLatestVersionToolStrip_Visibility = visibility;
                    }
                    else
                    {
                        RenriVel.LogWriter.Warn("NormeTiaDeviceRow is null");
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            };
            Application.Current.Dispatcher.Invoke(action);
        }

        private void SetVisibilityCheckLatestVersionToolStripItem(Visibility visibility)
        {
            Action action = () =>
            {
                RenriVel.LogWriter.Trace("Entering..");
                State.CheckLatestVersionToolStrip_Visibility = visibility;
                // Each call leaves the toolbar item disabled, whichever visibility it sets.
                State.CheckLatestVersionToolStrip_IsEnabled = false;
                RenriVel.LogWriter.Trace("Exiting.");
            };
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Enables Configure for a row only if all of the following hold: isEnabled is true, the
        /// row is the selected one, the config window is closed, the current text equals the latest
        /// text, and the device reports at least one setting. For example, current "2.1" and latest
        /// "2.2" leave it disabled. The toolbar flag is overwritten on each call, so in a loop the
        /// last row decides it.
        /// </summary>
        private void SetEnabledConfigureItem(SampleDevice device, bool isEnabled)
        {
            Action action = () =>
            {
                try
                {
                    if (!IsDeviceRowNull(device))
                    {
                        RenriVel.LogWriter.Trace("Entering..");
                        // A failed settings query keeps the empty description, and that decides
                        // the Settings.Any() test below.
                        ELLEVIOUtils.Configuration.ConfigDescription curSet = ELLEVIOUtils.Configuration.ConfigDescription.Empty();
                        string configDesc;
                        if (ELLEVIOUpdaterApi.Instance.QueryConfigurationSettings(device.Device.DeviceID, out configDesc) == 0)
                        {
                            curSet = ELLEVIOUtils.Configuration.ConfigDescription.FromJson(configDesc);
                        }
                        // With isEnabled true and no selected row, reading SelectedDevice.Device
                        // throws, and the catch below logs the exception.
                        if (isEnabled && State.SelectedDevice.Device.DeviceID == device.Device.DeviceID && !State.IsConfigFormOpened
                            && device.CurrentVersion_Text == device.LatestVersion_Text && curSet.Settings.Any())
                        {
                            device.btnConfigure_IsEnabled = true;
                            State.ConfigureButtonToolStrip_IsEnabled = true;
                        }
                        else
                        {
                            device.btnConfigure_IsEnabled = false;
                            State.ConfigureButtonToolStrip_IsEnabled = false;
                        }
                        // The cursor is reset to Arrow in both branches.
                        device.btnConfigure_Cursor = Cursors.Arrow;
                    }
                    else
                    {
                        RenriVel.LogWriter.Warn("device is null");
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            };
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Decides whether a row's Update button is enabled. Upgrading rows and calls with
        /// isEnabled false always disable it. isShowLog only suppresses the entry trace and the
        /// null warning; the exit trace is always written.
        /// </summary>
        private void SetEnabledUpdateButton(SampleDevice device, bool isEnabled, bool isShowLog = true)
        {
            Action action = () =>
            {
                try
                {
                    if (isShowLog)
                    {
                        RenriVel.LogWriter.Trace("Entering..");
                    }
                    if (!IsDeviceRowNull(device))
                    {
                        if (isEnabled && !device.IsUpgrading)
                        {
                            // Because && binds tighter than ||, the button is enabled when all of
                            // the version and mode tests pass, or when custom firmware matches.
                            // The version and mode tests are: latest is not "N/A", the versions
                            // differ, the current version is known for HeadsetLink mode, and the
                            // mode is not Disconnected. For example, current "1.0", latest "1.1"
                            // and mode Connect enable it, while latest "N/A" disables it unless
                            // custom firmware matches.
                            if (!string.Equals(device.LatestVersion_Text, "N/A") &&
                                !Version.IsVersionsEqual(device.CurrentVersion_Text, device.LatestVersion_Text) &&
                                (
                                  (device.Device.DeviceProperties.Mode != ModeType.HeadsetLink) || 
                                  (
                                    (device.Device.DeviceProperties.Mode == ModeType.HeadsetLink) && 
                                    !device.CurrentVersion_Text.Equals("N/A")
                                  )
                                ) &&
                                device.Device.DeviceProperties.Mode != ModeType.Disconnected ||
                                CheckCustomFirmwareForCurrentDevice(CustomFirmwareModel.Instance, device)) //Всегда даем возможность обновить для кастомной прошивки
                            {
                                device.btnUpdate_IsEnabled = true;
                                device.btnUpdate_Cursor = Cursors.Arrow;
                            }
                            else
                            {
                                device.btnUpdate_IsEnabled = false;
                                device.btnUpdate_Cursor = Cursors.Arrow;
                            }
                        }
                        else
                        {
                            device.btnUpdate_IsEnabled = false;
                            device.btnUpdate_Cursor = Cursors.Arrow;
                        }
                    }
                    else if (isShowLog)
                    {
                        RenriVel.LogWriter.Warn("device is null");
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            };
            Application.Current.Dispatcher.Invoke(action);
        }

        #endregion fill form

        #region toolStrip

        /// <summary>
        /// Handles the State callback when the manual-update option changes. With a real selected
        /// row, the per-row check-latest buttons and the toolbar item both follow the value.
        /// Otherwise only the toolbar item changes, and it is also disabled.
        /// </summary>
        private void ManuallyUpdateFWOptionChanged(bool value)
        {
            Action action = () =>
            {
                RenriVel.LogWriter.Trace("Entering..");
                RenriVel.LogWriter.Debug("value = " + value.ToString());
                try
                {
                    if (!IsSelectedDeviceRowNull() && !State.SelectedDevice.IsDefaultDevice)
                    {
                        if (value)
                        {
                            SetVisibilityCheckLatestVersionItem(State.SelectedDevice, Visibility.Visible);
                        }
                        else
                        {
                            SetVisibilityCheckLatestVersionItem(State.SelectedDevice, Visibility.Collapsed);
                        }
                    }
                    else
                    {
                        if (value)
                        {
                            SetVisibilityCheckLatestVersionToolStripItem(Visibility.Visible);
                        }
                        else
                        {
                            SetVisibilityCheckLatestVersionToolStripItem(Visibility.Collapsed);
                        }
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            };
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// The flag is set before the loop, so any later SetEnabledConfigureItem call also sees the
        /// window as open.
        /// </summary>
        private void ConfigurationWindowShown(object sender, EventArgs args)
        {
            State.IsConfigFormOpened = true;  
            foreach (var row in Devices)
            {
              SetEnabledConfigureItem(row, false);
            }
        }

        /// <summary>
        /// The flag is cleared first, because SetEnabledConfigureItem refuses to enable while
        /// IsConfigFormOpened is true. Only the selected row can actually be enabled by this loop.
        /// </summary>
        private void ConfigurationWindowClosed(object sender, EventArgs args)
        {
            State.IsConfigFormOpened = false;         
            foreach (var row in Devices)
            {
              SetEnabledConfigureItem(row, true);
            }
        }

        #region information
        /// <summary>
        /// Logs the click and warns when no row is selected; the command performs no other action.
        /// ImportantInfoCommand below behaves the same way.
        /// </summary>
        public ICommand ReleaseNoteCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = () =>
                    {
                        RenriVel.LogWriter.Info("USER ACTION: Release Note clicked");
                        RenriVel.LogWriter.Trace("Entering..");
                        if (IsSelectedDeviceRowNull())
                        {
                            RenriVel.LogWriter.Warn("SelectedDeviceRow is null");
                        }
                        RenriVel.LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        public ICommand ImportantInfoCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = () =>
                    {
                        RenriVel.LogWriter.Info("USER ACTION: ImportantInfo");
                        RenriVel.LogWriter.Trace("Entering..");
                        if (IsSelectedDeviceRowNull())
                        {
                            RenriVel.LogWriter.Warn("SelectedDeviceRow is null");
                        }
                      RenriVel.LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        /// <summary>
        /// Reads the current user's http ProgId and lower-cases it. It returns the executable of
        /// the first listed name the ProgId contains, testing them in the order shown. iexplore.exe
        /// is returned when the key or value is missing or nothing matches.
        /// </summary>
        private string GetStandardBrowserName()
        {
            string strBrowser = "iexplore.exe";
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice"))
            {
                if (key != null)
                {
                    object o = key.GetValue("Progid");
                    if (o != null)
                    {
                        // The ToLower call makes each substring test case-insensitive for the
                        // ProgId text.
                        if (o.ToString().ToLower().Contains("chrome"))
                        {
                            strBrowser = "chrome.exe";
                        }
                        else if (o.ToString().ToLower().Contains("firefox"))
                        {
                            strBrowser = "firefox.exe";
                        }
                        else if (o.ToString().ToLower().Contains("safari"))
                        {
                            strBrowser = "safari.exe";
                        }
                        else if (o.ToString().ToLower().Contains("opera"))
                        {
                            strBrowser = "opera.exe";
                        }
                    }
                }
            }
            return strBrowser;
        }
        #endregion information

        #region versions

        /// <summary>
        /// Refreshes the selected row's current version from the device and shows it in a tray
        /// tooltip.
        /// </summary>
        public ICommand CheckCurrentVersionCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = () =>
                    {
                        RenriVel.LogWriter.Info("USER ACTION: Check Current Version clicked");
                        RenriVel.LogWriter.Trace("Entering..");
                        try
                        {
                            if (!IsSelectedDeviceRowNull())
                            {
                                string currentVersion;
                                // The return code is not examined, and only the out value is used.
                                ELLEVIOUpdaterApi.Instance.GetCurrentFirmwareVersion(State.SelectedDevice.Device.DeviceID, out currentVersion);
                                // An empty or null version becomes the localized NA text before it
                                // is shown.
                                currentVersion = string.IsNullOrEmpty(currentVersion) ? Language.Instance.GetMessage(MessageType.NA) : currentVersion;
                                State.SelectedDevice.CurrentVersion_Text = currentVersion;
                                ToolTipManager.Instance.ShowToolTipMessage(State.SelectedDevice.Device.Name + " current version is " + currentVersion, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                            }
                            else
                            {
                                RenriVel.LogWriter.Warn("SelectedDeviceRow is null");
                            }
                        }
                        catch (Exception excp)
                        {
                            RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                        }
                        RenriVel.LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        /// <summary>
        /// Same flow as the current-version check, but for the latest available firmware version.
        /// </summary>
        public ICommand CheckLatestVersionCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = () =>
                    {
                        RenriVel.LogWriter.Info("USER ACTION: Check Latest Version clicked");
                        RenriVel.LogWriter.Trace("Entering..");
                        try
                        {
                            if (!IsSelectedDeviceRowNull())
                            {
                                string latestVersion;
                                ELLEVIOUpdaterApi.Instance.GetLatestFirmwareVersion(State.SelectedDevice.Device.DeviceID, out latestVersion);
                                latestVersion = string.IsNullOrEmpty(latestVersion) ? Language.Instance.GetMessage(MessageType.NA) : latestVersion;
                                State.SelectedDevice.LatestVersion_Text = latestVersion;
                                ToolTipManager.Instance.ShowToolTipMessage(State.SelectedDevice.Device.Name + " latest version is " + latestVersion, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                            }
                            else
                            {
                                RenriVel.LogWriter.Warn("SelectedDeviceRow is null");
                            }
                        }
                        catch (Exception excp)
                        {
                            RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                        }
                        RenriVel.LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        #endregion versions

        /// <summary>
        /// Switches custom firmware off. It resets the model, re-reads its enabled flag, refreshes
        /// every row with the selected row in full mode, and restores the normal title when custom
        /// firmware is now disabled.
        /// </summary>
        public ICommand ExitCommand
        {
            get
            {
                return new DelegateCommandParameterized
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = o =>
                    {
                        RenriVel.LogWriter.Trace("Entering..");
                        try
                        {
                            WpfCustomFirmware.CustomFirmwareModel.Instance.Reset();
                            State.IsCustomFirmwareEnabled = WpfCustomFirmware.CustomFirmwareModel.Instance.IsEnabled;

                            // Passing device == State.SelectedDevice gives exactly one full
                            // refresh, for the selected row. The other rows get the lighter
                            // version refresh.
                            foreach (var device in Devices)
                            {
                                FillFormDevice(device, device == State.SelectedDevice);
                            }

                            if (!State.IsCustomFirmwareEnabled)
                            {
                                State.ElbeTecUpdaterMode = Language.Instance.GetMessage(MessageType.ElbeTecUpdater);
                            }
                        }
                        catch (Exception excp)
                        {
                            RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                        }
                        RenriVel.LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        /// <summary>
        /// Runs when the custom firmware window closes. It re-reads the model, refreshes all rows,
        /// and switches the title to custom mode only when custom firmware is enabled.
        /// </summary>
        private void WpfCustomFirmwareClosed(object sender, EventArgs e)
        {
            State.IsCustomFirmwareEnabled = WpfCustomFirmware.CustomFirmwareModel.Instance.IsEnabled;
            foreach (var device in Devices)
            {
                FillFormDevice(device, device == State.SelectedDevice);
            }

            if (State.IsCustomFirmwareEnabled)
            {
                State.ElbeTecUpdaterMode = Language.Instance.GetMessage(MessageType.ElbeTecUpdaterCustomMode);
            }
        }
        /// <summary>
        /// Creates a new custom firmware window and stores it in MainWindow.Instance. It shows the
        /// window, then hooks its Closed event to WpfCustomFirmwareClosed, so rows are refreshed
        /// after the user edits the settings.
        /// </summary>
        public ICommand CustomFirmwareForm
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = () =>
                    {
                        RenriVel.LogWriter.Trace("Entering..");
                        WpfCustomFirmware.MainWindow.Instance = new WpfCustomFirmware.MainWindow();
                        WpfCustomFirmware.MainWindow.Instance.ShowForm();

                        WpfCustomFirmware.MainWindow.Instance.Closed += WpfCustomFirmwareClosed;
                        State.IsCustomFirmwareEnabled = WpfCustomFirmware.CustomFirmwareModel.Instance.IsEnabled;
                        RenriVel.LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        /// <summary>
        /// Only writes entry and exit traces.
        /// </summary>
        private void _FirmwareMessageAfterUpdate_Closed(object sender, EventArgs e)
        {
            RenriVel.LogWriter.Trace("Entering..");
            RenriVel.LogWriter.Trace("Exiting.");
        }
        #endregion toolStrip

        #region buttons
        /// <summary>
        /// Opens the configuration window for the selected row. If no row is selected, it only logs
        /// a warning.
        /// </summary>
        public ICommand ConfigureButtonCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = () =>
                    {
                        RenriVel.LogWriter.Trace("Entering..");
                        RenriVel.LogWriter.Info("USER ACTION: Configure Button clicked");
                        if (!IsSelectedDeviceRowNull())
                        {
                            OpenConfigForm();
                        }
                        else
                        {
                            RenriVel.LogWriter.Warn("SelectedDeviceRow is null");
                        }
                        RenriVel.LogWriter.Trace("Exiting.");
                    }
                };
            }
        }
        #endregion buttons

        /// <summary>
        /// Hooks the configuration window's ContentRendered and Closed events before showing it.
        /// These handlers disable Configure while it is open and re-enable it after.
        /// </summary>
        private void OpenConfigForm()
        {
            try
            {
                RenriVel.LogWriter.Trace("Entering..");
                if (!IsSelectedDeviceRowNull())
                {
                    WpfConfigWindow.MainWindow.Instance.ContentRendered += ConfigurationWindowShown;
                    WpfConfigWindow.MainWindow.Instance.Closed += ConfigurationWindowClosed;
                    WpfConfigWindow.MainWindow.Instance.ShowForm(State.SelectedDevice.Device);
                }
                else
                {
                    RenriVel.LogWriter.Warn("SelectedDeviceRow is null");
                }
            }
            catch (Exception excp)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
            }
            RenriVel.LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Clears IsConfigFormOpened, but only when a row is selected.
        /// </summary>
        private void EnableConfig()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    RenriVel.LogWriter.Trace("Entering..");
                    RenriVel.LogWriter.Info("USER ACTION: close config form");
                    if (!IsSelectedDeviceRowNull())
                    {
                        State.IsConfigFormOpened = false;
                    }
                    else
                    {
                        RenriVel.LogWriter.Warn("SelectedDeviceRow is null");
                    }
                }
                catch (Exception excp)
                {
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                }
                RenriVel.LogWriter.Trace("Exiting.");
            });
        }

        /// <summary>
        /// Returns false only when an upgrade is running and the user answers No. In every other
        /// case it cancels any running upgrade, closes the configuration window, unregisters
        /// events, clears Instance and returns true. The teardown sits after the catch, so it runs
        /// even if closing throws.
        /// </summary>
        public bool FormClose()
        {
            try
            {
                RenriVel.LogWriter.Info("USER ACTION: Form Close clicked");
                RenriVel.LogWriter.Trace("Entering..");
                RenriVel.LogWriter.Debug("isMainExit = " + isMainExit.ToString());             
                if (!isMainExit)
                {
                  if (Devices.Any(d => d.IsUpgrading))
                  {
                    RenriVel.LogWriter.Debug("Update is in progress, show DFUExit");
                    if (MessageBox.Show(string.Format(Language.Instance.GetMessage(MessageType.DFUExit), GlobalInfo.Instance.ProductName),
                                        GlobalInfo.Instance.ProductName, MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                      RenriVel.LogWriter.Debug("return false");
                      RenriVel.LogWriter.Trace("Exiting.");
                      return false;
                    }
                    // A failed cancel is only logged, and closing continues.
                    int result = ELLEVIOUpdaterApi.Instance.CancelFWUpgrade();
                    if (result != 0)
                    {
                        RenriVel.LogWriter.Error(string.Format("Failed to cancel device upgrade, SDK error code {0}", result));
                    }
                  }
                }
                WpfConfigWindow.MainWindow.Instance.Close();
            }
            catch (Exception excp)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
            }
            // Unregistering here stops mediator device events from reaching this closed view
            // model.
            this.ClearEvents();
            DevListViewModel._Instance = null;
            RenriVel.LogWriter.Debug("return true");
            RenriVel.LogWriter.Trace("Exiting.");
            return true;
        }

        #region miscellaneous

        /// <summary>
        /// Treats a null row, a row without a Device, and any exception during the test as null.
        /// </summary>
        private bool IsDeviceRowNull(SampleDevice deviceRow)
        {
            RenriVel.LogWriter.Trace("Entering..");
            try
            {
                if (deviceRow == null || deviceRow.Device == null)
                {
                    RenriVel.LogWriter.Debug("return true");
                    RenriVel.LogWriter.Trace("Exiting.");
                    return true;
                }
            }
            catch (Exception excp)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                RenriVel.LogWriter.Debug("return true");
                RenriVel.LogWriter.Trace("Exiting.");
                return true;
            }
            RenriVel.LogWriter.Debug("return false");
            RenriVel.LogWriter.Trace("Exiting.");
            return false;
        }

        /// <summary>
        /// The null-conditional covers both a missing selection and a selection without a Device.
        /// </summary>
        private bool IsSelectedDeviceRowNull()
        {
            RenriVel.LogWriter.Trace("Entering..");
            try
            {
                if (State.SelectedDevice?.Device == null)
                {
                    RenriVel.LogWriter.Debug("return true");
                    RenriVel.LogWriter.Trace("Exiting.");
                    return true;
                }
            }
            catch (Exception excp)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(excp));
                RenriVel.LogWriter.Debug("return true");
                RenriVel.LogWriter.Trace("Exiting.");
                return true;
            }
            RenriVel.LogWriter.Debug("return false");
            RenriVel.LogWriter.Trace("Exiting.");
            return false;
        }

        /// <summary>
        /// Returns true when custom firmware is enabled and its DeviceName is empty, which matches
        /// every device. It also returns true when DeviceName is contained in the device's Name or
        /// FriendlyName, using case-sensitive Contains. For example, DeviceName "Pro" matches Name
        /// "Pro 2" but not "pro 2". The row's Device must be non-null.
        /// </summary>
        private bool CheckCustomFirmwareForCurrentDevice(CustomFirmwareModel customFirmware, SampleDevice device)
        {
            if (customFirmware.IsEnabled)
            {
                if (String.IsNullOrEmpty(customFirmware.DeviceName) || device.Device.Name.Contains(customFirmware.DeviceName) || device.Device.FriendlyName.Contains(customFirmware.DeviceName))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion miscellaneous
        #endregion event handlers
    }
}
