/*
 * Builds the camera setup window from its XAML, stores its Dispatcher in Ext.Dispatcher and sets a
 * new view-model for the given camera as its data context.
 */
using ASCOM.LANVENO.Camera.LocalServer.Kepler;
using ASCOM.LANVENO.Kepler.UI.ViewModels;
using LiveCharts;
using LiveCharts.Wpf;
#nullable enable

namespace ASCOM.LANVENO.Kepler.UI
{
    /// <summary>
    /// Interaction logic for LanvenoProCameraView.xaml
    /// </summary>
    public partial class LanvenoProCameraView
    {
        public LanvenoProCameraView(KeplerCamera camera)
        {
            // The two LiveCharts types are written to the trace before the XAML is loaded.
            System.Diagnostics.Trace.WriteLine(typeof(AxisOrientation));
            System.Diagnostics.Trace.WriteLine(typeof(Axis));

            InitializeComponent();

            Ext.Dispatcher = Dispatcher;
            DataContext    = new LanvenoProCameraViewModel(this, camera);
        }
    }
}
