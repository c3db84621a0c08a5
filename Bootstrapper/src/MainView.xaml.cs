using System.Windows;

namespace Bootstrapper
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : Window
    {
        /// <summary>
        /// The window holds no logic of its own; every binding goes to MainViewModel.
        /// </summary>
        public MainView()
        {
            InitializeComponent();
        }
    }
}
