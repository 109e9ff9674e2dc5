/*
 * Collects a speaker's new name and network settings in a DeviceSetupModel and enables Save only
 * while that model reports itself valid. The name and network child controls push their changes in
 * through event handlers, and each handler updates the model and re-checks Save. The network
 * control can also force Save off through SaveButtonState. InitializeView has to run before
 * Loaded, because Loaded uses the UI service it stores. Save rejects a name already in the
 * carousel, switches to the sending-info view with a shared view model, then asks DeviceController
 * to apply the details; OnSetDetailsResult advances that same view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Logger.Core;

using RenviNix.Interfaces;

using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Common.Enums;
using EvviLio.Classes.ViewModel;
using EvviLio.Classes.Model;
using EvviLio.Classes.Controller;
using EvviLio.CustomUIControls;
using EvviLio.Resources;
using EvviLio.ClassExtentions;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucAddDeviceSetupInfo : UserControl, IDeviceConfigViewItem
    {
        readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        IUIService                              m_uiService;
        ISpeakerDeviceViewItem                  m_pDevice;

        /// <summary>
        /// Created up front so the child-control handlers can write into it before Save is ever
        /// pressed.
        /// </summary>
        DeviceSetupModel                        deviceSetupModel            = new DeviceSetupModel();
        /// <summary>
        /// The same instance is handed to the sending-info view and to the controller, so values
        /// set here and in OnSetDetailsResult reach that view.
        /// </summary>
        vmAddDeviceSetup_SendingInfo            viewModel;

        public ucAddDeviceSetupInfo()
        {
            viewModel = new vmAddDeviceSetup_SendingInfo();
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            deviceNetworkDetailsControl.ShowView();
            // Subscribed on Loaded and removed on Unloaded, so reloading the control does not
            // stack duplicate handlers.
            deviceNetworkDetailsControl.SaveButtonState += SaveButtonState;
            // Paired with SpeakerDevice_UpdateDetailsFinished in btnSave_Click, and called again
            // there when SetDetails returns an error.
            m_uiService.SpeakerDevice_UpdateDetailsStarted();
            btnSave_Validate();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            deviceNetworkDetailsControl.SaveButtonState -= SaveButtonState;
        }

        private void SaveButtonState(bool state)
        {
            // Invoke runs the delegate synchronously on this control's dispatcher, so btnSave can
            // be touched even when the event comes from another thread.
            Dispatcher.Invoke(DispatcherPriority.Normal,
              new Action(
                delegate
                {
                    // True does not enable Save outright; it re-applies model validity, so Save
                    // stays off while the model is invalid. False always disables it.
                    if (state)
                    {
                        btnSave_Validate();
                    }
                    else
                    {
                        btnSave.IsEnabled = false;
                    }
                }
              ));
        }

        private void deviceNameControl_OnDeviceNameChanged(string obj)
        {
            deviceSetupModel.DeviceName = obj;
            btnSave_Validate();
        }

        private void deviceNetworkDetailsControl_OnNetWorkDetailsChanged(NetworkDetailsModel networkDetailsModel)
        {
            // A null details object keeps the previously stored network, but the button is still
            // re-validated.
            if (networkDetailsModel != null)
            {
                deviceSetupModel.Network = networkDetailsModel;
                // A network created by hand is marked with the literal "HIDDEN" instead of its
                // security type code.
                viewModel.ScanEncrypt = networkDetailsModel.OtherNetworkCreated ? "HIDDEN" : networkDetailsModel.SecurityType.Code;
            }

            btnSave_Validate();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Blocking input first stops further clicks while scanning stops and the dialog
            // closes.
            mainGrid.IsHitTestVisible = false;
            deviceNetworkDetailsControl.stopScanning();
            m_uiService.DeviceConfigCloseAction();
        }

        private void btnSave_Validate()
        {
            btnSave.IsEnabled = deviceSetupModel.IsValid;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            _log.Info("btnSave_Click:: Performing update of a Speaker");

            // An empty name closes the dialog without sending anything, rather than showing an
            // error.
            if (deviceSetupModel == null || string.IsNullOrEmpty(deviceSetupModel.DeviceName))
            {
                m_uiService.DeviceConfigCloseAction();
                return;
            }

            // A duplicate name shows an error and keeps this view open with the entered values
            // intact.
            if (m_uiService.NameExistsInCarousel(deviceSetupModel.DeviceName))
            {
                m_uiService.LoadErrorMessageBox(MainResource.SET_027_01, MainResource.SET_033_01, MainResource.CTA_012);
                return;
            }

            viewModel.HeaderPath = MainResource.SET_019_01;
            // ZD2B speakers get a different body text; both texts are formatted with the new name
            // and the device model.
            viewModel.BodyPath = m_pDevice.SpeakerDevice.IsZD2B() ? string.Format(MainResource.SET_019_06, deviceSetupModel.DeviceName, m_pDevice.SpeakerDevice.Model()) : string.Format(MainResource.SET_019_05, deviceSetupModel.DeviceName, m_pDevice.SpeakerDevice.Model());
            // False makes the sending-info view go on to the congratulations screen once the
            // speaker is found, instead of just closing.
            viewModel.ChangeNameOnly = false;

            DeviceController controller = new DeviceController();
            mainGrid.IsHitTestVisible = false;
            deviceNetworkDetailsControl.stopScanning();
            m_uiService.SpeakerDevice_UpdateDetailsFinished();
            // The sending-info view gets viewModel before SetDetails runs, and it subscribes to
            // PropertyChanged when initialised; the BeginTimer set in OnSetDetailsResult is what
            // starts its wait.
            m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddDeviceSetup_SendingInfo, viewModel);

            _log.InfoFormat("Setdetails {0}", m_pDevice.SpeakerDevice.DeviceToString());
            string errorString         = controller.SetDetails(m_pDevice, deviceSetupModel, OnSetDetailsResult, viewModel);

            // On a non-empty error, the message is shown, input is re-enabled and the update is
            // marked as started again.
            if (!string.IsNullOrWhiteSpace(errorString))
            {
                System.Windows.MessageBox.Show(errorString);
                mainGrid.IsHitTestVisible   = true;
                m_uiService.SpeakerDevice_UpdateDetailsStarted();
            }
        }

        private void OnSetDetailsResult(string newName, string newWifi, ISpeakerDevice speakerDevice)
        {
            _log.InfoFormat("OnSetDetailsResult {0}", speakerDevice.DeviceToString());

            // A wired speaker goes to the remove-cable view with the same view model. Otherwise
            // BeginTimer is set, and the sending-info view treats that as the signal to start
            // waiting for the speaker.
            if (speakerDevice.ConnectionType == SpeakerConnectionType.WiredConnection)
            {
                m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddNewDevice_RemoveEthernetCable, viewModel);
            }
            else
            {
                viewModel.BeginTimer = true;
                viewModel.HeaderPath = MainResource.SET_019_04;
            }
        }

        /// <summary>
        /// Stores the device and service and passes both to the child controls. It must be called
        /// before the control loads.
        /// </summary>
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            btnCancel.IsEnabled     = true;

            m_pDevice               = selectedDevice;
            m_uiService             = uiService;

            deviceNameControl.InitializeView(m_pDevice, m_uiService);
            deviceNetworkDetailsControl.InitializeView(m_pDevice, m_uiService);
        }
    }
}
