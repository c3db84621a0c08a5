using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(Bootstrapper.CustomInstaller))]

namespace Bootstrapper
{
    /// <summary>
    /// The bootstrapper application that Burn loads: shows MainView over MainViewModel and runs the
    /// UI dispatcher until the view model shuts it down.
    /// </summary>
    public class CustomInstaller : BootstrapperApplication
    {
        public static Dispatcher BootstrapperDispatcher { get; private set; }

        protected override void Run()
        {
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

            var viewModel = new MainViewModel(this);
            var view = new MainView { DataContext = viewModel };
            view.Closed += (sender, e) => BootstrapperDispatcher.InvokeShutdown();

            Engine.Detect();
            view.Show();
            Dispatcher.Run();

            Engine.Quit(0);
        }
    }
}
