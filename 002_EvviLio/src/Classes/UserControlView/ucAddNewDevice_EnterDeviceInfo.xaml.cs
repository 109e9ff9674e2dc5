/*
 * Shows the start of entering details for a selected speaker and connects to it through a view
 * model that this control owns and disposes. InitializeView hands the device to the view model,
 * fills the intro text with the speaker's marketing name and asks the UI service to set up its
 * name-exists list. The Loaded handler then adjusts the scan timer, signals that a details update
 * has started, clears the UPnP state and starts the connection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Classes.ViewModel;
using EvviLio.ClassExtentions;
using EvviLio.Common.Enums;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using System.Windows.Resources;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucAddNewDevice_EnterDeviceInfo : IDeviceConfigViewItem, IDisposable
    {
        private IUIService m_uiService;
        private ISpeakerDeviceViewItem m_pDevice;
        /// <summary>
        /// Created in the constructor and bound as DataContext, so XAML bindings reach it before
        /// InitializeView runs.
        /// </summary>
        private vmAddNewDevice_EnterDeviceInfo ViewModel;

        public ucAddNewDevice_EnterDeviceInfo()
        {
            InitializeComponent();
            ViewModel = new vmAddNewDevice_EnterDeviceInfo();
            DataContext = ViewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            m_uiService.ChangeScanTimer(60000);
            m_uiService.SpeakerDevice_UpdateDetailsStarted();
            m_uiService.CurrentUPnPState = DeviceConfigViewItem.None;

            ViewModel.ConnectToSpeakerDevice();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The view model is disposed here, when the control unloads, rather than by the
            // caller.
            Dispose();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.Add_Device_Setup_Info, null);
            // Both buttons stop responding after navigation so that a second click cannot queue
            // another navigation or close.
            btnStart.IsHitTestVisible = false;
            btnCancel.IsHitTestVisible = false;
        }



        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();
            btnStart.IsHitTestVisible = false;
            btnCancel.IsHitTestVisible = false;
        }

        #region IDeviceConfigViewItem
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            m_pDevice = selectedDevice;
            ViewModel.SpeakerDevice = selectedDevice;

            txtContent.Text = string.Format(MainResource.SET_011_02, selectedDevice.SpeakerDevice.MarketingName());

            m_uiService.SetNameExistsList();
        }
        #endregion

        #region IDisposable
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ViewModel.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
