/*
 * A step page in the add-device wizard that asks the user to remove the Ethernet cable before a
 * wired setup. It receives the sending-info view model as state data. Next switches that same view
 * model into forced wired setup and hands it on to the sending-info step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using EvviLio.Interfaces;
using EvviLio.Classes.Controller;
using EvviLio.Common;
using EvviLio.Classes.ViewModel;
using EvviLio.Classes.Model;
using EvviLio.ClassExtentions;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAddNewDevice_RemoveEthernetCable.xaml
    /// </summary>
    public partial class ucAddNewDevice_RemoveEthernetCable : UserControl, Interfaces.View.IDeviceConfigViewItem
    {
        
        private IUIService m_uiService;

        Interfaces.View.ISpeakerDeviceViewItem m_pDevice;

        /// <summary>
        /// Owned by the wizard flow rather than created here. It is passed in by InitializeView and
        /// passed on by btnNext_Click.
        /// </summary>
        private vmAddDeviceSetup_SendingInfo viewModel;

        public ucAddNewDevice_RemoveEthernetCable()
        {
            InitializeComponent();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            viewModel.HeaderPath = EvviLio.Resources.MainResource.SET_019_03;

            // Marks the shared view model so the sending-info step runs in wired mode.
            viewModel.ForceWireSetup = true;

            m_uiService.LoadDeviceConfigViewItem(Common.Enums.DeviceConfigViewItem.AddDeviceSetup_SendingInfo, viewModel);

            // Stops further clicks, so the sending-info step is not loaded twice.
            btnNext.IsHitTestVisible = false;
        }

        #region IDeviceConfigViewItem Members

        public void InitializeView(Interfaces.View.ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData )
        {
            m_pDevice = selectedDevice;
            m_uiService = uiService;

            // A direct cast, so a different type throws. Null state data fails on the next line.
            viewModel = (vmAddDeviceSetup_SendingInfo)stateData;
            viewModel.HeaderPath = EvviLio.Resources.MainResource.SET_019_03;
        }

        #endregion



    }
}
