/*
 * Shows the Cobalt camera window: it stores the window's dispatcher in Ext.Dispatcher, then binds
 * a view model built from this window and the camera.
 */
using System.Windows;
using ASCOM.LANVENO.Camera.LocalServer.Cobalt;

namespace ASCOM.LANVENO.Cobalt.UI;

public partial class LanvenoCobaltCameraView : Window
{
	public LanvenoCobaltCameraView(CobaltCamera camera)
	{
		InitializeComponent();
		Ext.Dispatcher = this.Dispatcher;
		DataContext = new LanvenoCobaltCameraViewModel(this, camera);
	}
}
