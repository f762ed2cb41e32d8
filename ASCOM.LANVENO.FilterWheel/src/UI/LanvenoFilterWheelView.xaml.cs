using System.Windows;

namespace ASCOM.LANVENO.UI
{
    /// <summary>
    /// The filter wheel's setup view: the wheels attached, the chosen wheel's filters, trace, OK and
    /// Cancel.
    /// </summary>
    public partial class LanvenoFilterWheelView : Window
    {
        public LanvenoFilterWheelView(FilterWheel filterWheel)
        {
            InitializeComponent();
            // The view model fills its lists through Ext's dispatcher as it is built.
            Ext.Dispatcher = Dispatcher;
            DataContext = new LanvenoFilterWheelViewModel(this, filterWheel);
        }
    }
}
