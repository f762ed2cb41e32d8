using System.Windows;
using System.Windows.Controls;
using LANVENO.Server.Contracts;

// ReSharper disable once CheckNamespace

namespace ASCOM.LANVENO.Kepler.LanvenoServer
{
    /// <summary>
    /// Represents the main window
    /// </summary>
    public partial class MainWindow
    {
        private readonly MainWindowViewModel _viewModel;

        /// <summary>
        /// Returns the view model
        /// </summary>
        public ILanvenoCallback ViewModel => _viewModel;

        /// <summary>
        /// Constructor and constructor chain
        /// </summary>
        public MainWindow(IAscomCameraDriver ascomCameraDriver)
        {
            InitializeComponent(); 
            // The view model is created after InitializeComponent and becomes both the binding
            // source and the ILanvenoCallback handed out.
            DataContext = _viewModel = new MainWindowViewModel(this, ascomCameraDriver);
        }

        /// <summary>
        /// Hides overflow button on toolbar
        /// </summary>
        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            var toolbar = sender as ToolBar;
            // FindName returns null when the template has no such part, and the pattern check then
            // skips it.
            if (toolbar?.Template.FindName("OverflowGrid", toolbar) is FrameworkElement overflowGrid)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            if (toolbar?.Template.FindName("MainPanelBorder", toolbar) is FrameworkElement mainPanelBorder)
            {
                // This zero margin removes the gap left by the hidden overflow area.
                mainPanelBorder.Margin = new Thickness();
            }
        }

        public void SetCamera(IAscomCameraDriver camera)
        {
            _viewModel?.SetCamera(camera);
        }
    }
}
