/*
 * Shows the AirPlay setup step for a selected speaker, with paging arrows and buttons to finish or
 * to start device registration. InitializeView must run before the control loads, because the
 * Loaded handler reads the stored device to seed the ViewModel and then asks it to initialize its
 * values.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using DdsBase.Portable;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucAddDeviceSetup_UsingAirPlay : IDeviceConfigViewItem
    {
        private IUIService m_uiService;
        private ISpeakerDeviceViewItem m_pDevice;

        public ucAddDeviceSetup_UsingAirPlay()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Throws if InitializeView has not stored a device first; the ViewModel must have the
            // speaker before InitializeValues runs.
            ViewModel.ISpeakerDevice = m_pDevice.SpeakerDevice;
            ViewModel.InitializeValues();
        }

        private void LeftArrow_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewModel.DecreasePage();
        }

        private void RightArrow_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            ViewModel.IncreasePage();
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            // Turning off hit testing on the whole grid stops a second click from starting another
            // navigation while the first is under way.
            mainGrid.IsHitTestVisible = false;
            m_uiService.DeviceConfigCloseAction();
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            mainGrid.IsHitTestVisible = false;
            m_uiService.LoadRegisterDeviceViewItem(Common.Enums.RegisterDeviceViewItem.RegisterDevice_Start, null);
        }

        #region IDeviceConfigViewItem
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            m_pDevice = selectedDevice;
        }
        #endregion

    }
}
