/*
 * Code-behind for the legacy camera settings window: loads the XAML, publishes this window's
 * dispatcher through Ext.Dispatcher, then sets a new view model as DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using ASCOM.LANVENO.Camera.LocalServer.Legacy;

namespace ASCOM.LANVENO.Camera.LocalServer.Legacy.UI
{
    public partial class LanvenoLegacyCameraView : Window
    {
        public LanvenoLegacyCameraView(LegacyCamera camera)
        {
            InitializeComponent();
            Ext.Dispatcher = Dispatcher;
            DataContext = new LanvenoLegacyCameraViewModel(this, camera);
        }
    }
}
