/*
 * Hosts the configuration window as a single shared instance created on first access to Instance.
 * ShowForm hands the chosen device to the DevConfigViewModel found in DataContext, starts the
 * configuration read and shows the window. Closing is refused while the model reports a read or
 * write in progress. A completed close drops the shared instance so the next access builds a new
 * window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Text.RegularExpressions;
using ObsaRio;
using RenriVel;
using Messages;

namespace WpfConfigWindow
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Public Properties
        private static MainWindow _Instance;
        public static MainWindow Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new MainWindow();
                }
                return _Instance;
            }
        }
        #endregion // Public Properties

        #region Local Properties
        /// <summary>
        /// Resolves to null when DataContext holds anything else; ShowForm and OnClosing use it
        /// without a check, so they require a DevConfigViewModel to be set.
        /// </summary>
        private DevConfigViewModel Model => DataContext as DevConfigViewModel;
        #endregion // Local Properties

        #region Constructor
        private MainWindow()
        {
            LogWriter.Trace("Entering..");
            InitializeComponent();
            LogWriter.Trace("Exiting.");
        }
        #endregion // Constructor

        #region Local Methods
        /// <summary>
        /// Device is assigned before the read because ReadConfiguration uses Device.DeviceID. The
        /// read is started before the window is shown, so it is already under way, or has already
        /// failed, when the window appears.
        /// </summary>
        public void ShowForm(Device device)
        {
            LogWriter.Trace("Entering..");

            Model.Device = device;

            Model.ReadConfiguration();

            Show();

            LogWriter.Trace("Exiting.");
        }

        private void SetPromptMessage(string message)
        {
            try
            {
                LogWriter.Trace("Entering..");
                // The lambda only logs whether a message was given; Dispatcher.Invoke runs it on
                // the window's thread and waits for it to finish.
                Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (!string.IsNullOrEmpty(message))
                    {
                        LogWriter.Debug("message = " + message);
                    }
                    else
                    {
                        LogWriter.Debug("Hide ConfigurationPrompt");
                    }

                    LogWriter.Trace("Exiting.");
                }));
            }
            catch (Exception exception)
            {
                LogWriter.Error(LogWriter.GetExceptionString(exception));
            }
        }

        private bool IsSaveButtonEnabled()
        {
            LogWriter.Trace("Entering..");
            LogWriter.Debug("return false");
            LogWriter.Trace("Exiting.");
            return false;
        }

        private bool IsRestoreAvailable()
        {
            LogWriter.Trace("Entering..");
            LogWriter.Debug("return false");
            LogWriter.Trace("Exiting.");
            return false;
        }

        /// <summary>
        /// Accepts 1 to 15 ASCII digits and nothing else: "12345" matches, while "+44 20" and "" do
        /// not.
        /// </summary>
        private bool IsPhoneNumber(string text)
        {
            Regex phoneNumberRegex = new Regex("^[0-9]{1,15}$");
            return phoneNumberRegex.IsMatch(text);
        }

        /// <summary>
        /// Only Visible counts as visible; a null grid returns false.
        /// </summary>
        private bool IsGridVisible(Grid grid)
        {
            // Visible = 0, Hidden = 1, Collapsed = 2
            if ((grid != null) && (grid.Visibility == Visibility.Visible))
            {
                return true;
            }

            return false;
        }
        #endregion // Local Methods

        /// <summary>
        /// base.OnClosing runs first, then the in-progress check may still cancel the close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs args)
        {
            base.OnClosing(args);
            //closing is canceled if reading or writing the configuration is in progress
            //_Instance is created before each window usage, so we need to null it after closing so we can create new instance
            if (Model.IsReadInProgress || Model.IsWriteInProgress)
            {
                // cancel closing
                args.Cancel = true;
                return;
            }
            else
            {
                // Once this is cleared, the next read of Instance constructs a fresh window, since
                // a WPF window that has been closed cannot be shown again.
                _Instance = null; //this must not be done if closing is not complete
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion // INotifyPropertyChanged Members
    }
}
