using System.Windows;
using RenriVel;

namespace WpfCustomFirmware
{
    /// <summary>
    /// The custom firmware window: its view model's CloseEvent closes it.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow Instance { get; set; }

        private CustomFirmwareViewModel Model => DataContext as CustomFirmwareViewModel;

        public MainWindow()
        {
            LogWriter.Trace("Entering..");
            InitializeComponent();
            Model.CloseEvent += Close;
            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Shows the window without blocking; the caller reads the custom firmware state on its Closed event.
        /// </summary>
        public void ShowForm()
        {
            LogWriter.Trace("Entering..");
            Show();
            LogWriter.Trace("Exiting.");
        }
    }
}
