/*
 * Starts the updater. OnStartup sets the product name, applies the saved theme, runs the version
 * checker and asks the SDK to initialize, with SdkInitialized as its callback. The callback runs
 * its work on the UI thread through Dispatcher.Invoke. On success it subscribes to attach, detach
 * and property-update events, turns each into a Device sent through the mediator, and then shows
 * the main window. A nonzero result code, from either Initialize or the callback, goes to Fail,
 * which reports it and shuts down.
 */
using System;
using System.Windows;
using ELLEVIOUtils;
using Messages;
using ObsaRio;
using RenriVel;
using Updater;
using Updater.Common;
using Updater.Common.Enums;
using Updater.Common.Mediator;
using Updater.Common.Mediator.Messages;
using Updater.Common.ServerInteraction;
using UpdaterUI.ViewModel;
using EventType = Updater.Common.Mediator.Messages.SdkDeviceEventMessage.SdkDeviceEventType;

namespace UpdaterUI
{
    /// <summary>
    /// The start of the updater: loads the user settings and their theme, starts the application
    /// update checker, initializes the SDK and,
    /// once it has answered, forwards its device events to the mediator and opens the main window.
    /// </summary>
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            LogWriter.Trace("Entering..");
            GlobalInfo.Instance.ProductName = Language.Instance.GetMessage(MessageType.ElbeTecUpdater);
            ApplicationSettings settings = PersistentApplicationSettingsManager.Instance.Settings;
            // Enum.Parse throws if PreferredTheme does not name a Theme member.
            ThemeManager.SetTheme((Theme)Enum.Parse(typeof(Theme), settings.PreferredTheme), false);
            VersionChecker.Instance.Run();
            // A nonzero return fails at once, without waiting for the callback.
            int result = ELLEVIOUpdaterApi.Initialize(SdkInitialized, 0);
            if (result != 0)
            {
                Fail(result);
            }
            LogWriter.Trace("Exiting.");
        }

        private void SdkInitialized(int resultCode, ELLEVIOUpdaterApi api, ulong context)
        {
            Dispatcher.Invoke(() =>
            {
                if (resultCode != 0)
                {
                    Fail(resultCode);
                    return;
                }
                // Property updates carry only an id, so the details are fetched. A nonzero lookup
                // result sends nothing.
                api.SubscribeEvents(device => Send(device, EventType.Attached), device => Send(device, EventType.Detached),
                    deviceId =>
                    {
                        if (api.GetHeadsetDetails(deviceId, out string device) == 0)
                            Send(device, EventType.PropertiesUpdated);
                    });
                MainWindow = new MainWindow();
                // The view model keeps the window open when the user declines to stop an upgrade.
                MainWindow.Closing += (s, args) => args.Cancel = !DevListViewModel.Instance.FormClose();
                MainWindow.Show();
                // The update page is initialized only after the window is shown.
                DevListViewModel.Instance.InitializeUpdatePage();
            });
        }

        private void Send(string serializedDevice, EventType type)
        {
            Device device = SerializationHelper.DeserializeXmlString<Device>(serializedDevice);
            Mediator<SdkDeviceEventMessage>.Instance.Send(this, new SdkDeviceEventMessage(device, type));
        }

        private void Fail(int resultCode)
        {
            LogWriter.Error($"Failed to initialize SDK API, return code is {resultCode}");
            MessageBox.Show(Language.Instance.GetSdkErrorMessage(resultCode), GlobalInfo.Instance.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            // The SDK result code becomes the process exit code.
            Shutdown(resultCode);
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            // Instance may be null, for example when initialization failed.
            ELLEVIOUpdaterApi.Instance?.CeaseActivity(true);
        }
    }
}
