/*
 * Sets up the camera window: it traces two LiveCharts types, loads the XAML, gives the window's
 * Dispatcher to Ext, and binds a LanvenoProCameraViewModel built from this window and the camera.
 */
using ASCOM.LANVENO.Kepler.UI.ViewModels;
using System.Windows;
using System.Windows.Controls;
using LiveCharts;
using LiveCharts.Wpf;

namespace ASCOM.LANVENO.Kepler.UI
{
	/// <summary>
	/// Interaction logic for LanvenoProCameraView.xaml
	/// </summary>
    public partial class LanvenoProCameraView : Window
    {
	    public LanvenoProCameraView(Camera camera)
	    {
		    System.Diagnostics.Trace.WriteLine(typeof(AxisOrientation));
		    System.Diagnostics.Trace.WriteLine(typeof(Axis));

			// Required to initialize variables
			InitializeComponent();
			Ext.Dispatcher = Dispatcher;
		    DataContext = new LanvenoProCameraViewModel(this, camera);
	    }

    }
}
