using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UpdaterUI.ViewModel;

namespace UpdaterUI
{
    /// <summary>
    /// The device list window; its view model is the DevListViewModel of its XAML.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static readonly DependencyProperty OffscreenThicknessProperty =
            DependencyProperty.Register(nameof(OffscreenThickness), typeof(Thickness), typeof(MainWindow));

        /// <summary>
        /// The margin that keeps the content on the screen while the window is maximized.
        /// </summary>
        public Thickness OffscreenThickness
        {
            get => (Thickness)GetValue(OffscreenThicknessProperty);
            set => SetValue(OffscreenThicknessProperty, value);
        }

        private DevListViewModel Model => (DevListViewModel)DataContext;

        public MainWindow()
        {
            InitializeComponent();
            Model.DataGrid_ScrollIntoView += () => { if (DevicesGrid.SelectedItem != null) DevicesGrid.ScrollIntoView(DevicesGrid.SelectedItem); };
            Model.InvalidateVisual += InvalidateVisual;
        }

        /// <summary>
        /// The row buttons act on the selected device, so a click in a row selects it first.
        /// </summary>
        private void SelectRow(object sender, MouseButtonEventArgs e)
        {
            ((DataGridRow)sender).IsSelected = true;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
