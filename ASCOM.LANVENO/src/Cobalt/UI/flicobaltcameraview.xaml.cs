/*
 * Code-behind for the Cobalt camera window: the shared dispatcher is set before the view model is
 * built, so it is already in place while that constructor runs.
 */
using System.Windows;
using System.Windows.Controls;

using ASCOM.LANVENO.Kepler.UI;

namespace ASCOM.LANVENO.Cobalt.UI {
    /// <summary>
    /// Interaction logic for LanvenoCobaltCameraView.xaml
    /// </summary>
    public partial class LanvenoCobaltCameraView : Window {

        public LanvenoCobaltCameraView(Camera camera) {
            InitializeComponent();
            Ext.Dispatcher = Dispatcher;
            DataContext = new LanvenoCobaltCameraViewModel(this, camera);
        }
    }
}
