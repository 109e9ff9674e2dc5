/*
 * Device selector view item whose code only loads its XAML; InitializeView accepts the selected
 * device and UI service but keeps neither.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvviLio.Interfaces;
using RenviNix.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucScanningforWiFidevices.xaml
    /// </summary>
    public partial class ucScanningforWiFidevices : UserControl, IDeviceSelectorViewItem
    {
        public ucScanningforWiFidevices()
        {
            InitializeComponent();
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService)
        {
            
        }
    }
}
