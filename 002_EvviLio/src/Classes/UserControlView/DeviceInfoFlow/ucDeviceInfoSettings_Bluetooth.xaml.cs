using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView.DeviceInfoFlow
{
    /// <summary>
    /// Bluetooth section of the Info tab: lists the speaker's paired devices and clears them where
    /// the speaker supports it.
    /// </summary>
    public partial class ucDeviceInfoSettings_Bluetooth : UserControl
    {
        ISpeakerDeviceViewItem m_pDevice;

        public ucDeviceInfoSettings_Bluetooth()
        {
            InitializeComponent();
        }

        #region ISubView implementation

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, Interfaces.Controller.IControllerBase controllerStateData)
        {
            m_pDevice = selectedDevice;

            btnClearPairedList.Visibility = m_pDevice.SpeakerDevice.SupportsClearingPairedList ? Visibility.Visible : Visibility.Collapsed;
            ShowPairedList();
        }

        #endregion

        private void ShowPairedList()
        {
            // A copy, so the list shown does not change under the control.
            lstPairedDevices.ItemsSource = m_pDevice.SpeakerDevice.BluetoothPairedList.ToList();
        }

        private void btnClearPairedList_Click(object sender, RoutedEventArgs e)
        {
            m_pDevice.SpeakerDevice.ClearBluetoothPairedList();
            ShowPairedList();
        }
    }
}
