/*
 * A device-setup step shown while no wireless connection is available, which moves on once the
 * wireless controller reports one. InitializeView stores the UI service and the step's state data.
 * While the control is loaded, it listens to the static WirelessFoundEvent. When a connection is
 * found, it either closes device setup or reloads the view for the service's current UPnP state
 * with the saved data.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Classes.Controller;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using Logger.Core;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAddDeviceSetup_NoWifi.xaml
    /// </summary>

    [ExcludeFromCodeCoverage]
    public partial class ucAddDeviceSetup_NoWifi : UserControl, IDeviceConfigViewItem
    {
        IUIService m_uiService;
        private  object _stateData;
        readonly System.Timers.Timer waitTimer = new System.Timers.Timer(5000);
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        //PreConstruction
        public ucAddDeviceSetup_NoWifi()
        {
            InitializeComponent();
        }

        //Button Click Events
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Turning off hit testing stops a second click from firing the close action again.
            btnCancel.IsHitTestVisible = false;
            m_uiService.DeviceConfigCloseAction();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The event is static and would hold a reference to this control. The handler is
            // therefore attached only while the control is loaded and removed in
            // UserControl_Unloaded.
            WirelessStateController.WirelessFoundEvent += WirelessFoundEvent;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            WirelessStateController.WirelessFoundEvent -= WirelessFoundEvent;
        }

        private void WirelessFoundEvent(object sender, WirelessStateController.WirelessFoundEventArgs e)
        {
            if (e.FoundWireless)
            {
                _log.Info("WirelessFoundEvent:: Found wireless connection");
                // With no current UPnP state, setup is closed. Otherwise the view for that state
                // is loaded again, with the state data received in InitializeView.
                if (m_uiService.CurrentUPnPState == DeviceConfigViewItem.None)
                    m_uiService.DeviceConfigCloseAction();
                else
                    m_uiService.LoadDeviceConfigViewItem(m_uiService.CurrentUPnPState, _stateData);
            }
            else
            {
                _log.Info("WirelessFoundEvent:: Could not find wireless connection");
            }
        }

        //Interface Actions
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            // This must run before any click or wireless event arrives, because both handlers
            // dereference m_uiService.
            m_uiService = uiService;
            _stateData = stateData;
        }
    }
}
