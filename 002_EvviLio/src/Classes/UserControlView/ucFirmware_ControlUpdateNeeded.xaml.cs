/*
 * Tells the user that a control firmware update is needed and offers a support link, built with
 * the selected speaker's product code when one is known. The state data decides where closing
 * goes. Null closes the device configuration, a DeviceConfigViewItem reloads that view, and
 * anything else closes after the firmware-updating flag is cleared.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using EvviLio.CustomUIControls;
using System.Windows.Resources;
using DdsBase.Portable;
using EvviLio.ClassExtentions;
using System.Collections.Generic;
namespace EvviLio.Classes.UserControlView
{
    public partial class ucFirmware_ControlUpdateNeeded : IFirmwareUpdateViewItem
    {
        private IUIService m_uiService;
        private object _objectStateData;
        private readonly IDdsBase _ddsBase;

        public ucFirmware_ControlUpdateNeeded()
        {
            InitializeComponent();
            IDdsProvider ddsProvider = new DdsProvider();
            _ddsBase = ddsProvider.GetDdsBase();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // The buttons stop responding at once, so a repeated click cannot run the close path
            // twice.
            grdButtons.IsHitTestVisible = false;
            // A null state skips clearing the firmware-updating flag and just closes.
            if (_objectStateData == null)
            {
                m_uiService.DeviceConfigCloseAction();
                return;
            }

            m_uiService.SetFirmwareUpdating(false);
            // For example, a boxed AddDeviceSetup_NoWifi value returns the user to that step with
            // no state data.
            if (_objectStateData is DeviceConfigViewItem)
            {
                m_uiService.LoadDeviceConfigViewItem((DeviceConfigViewItem)_objectStateData, null);
                return;
            }
            m_uiService.DeviceConfigCloseAction();
        }

        #region IFirmwareUpdateViewItem
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;
            _objectStateData = stateData;

            // Without a device or its speaker, the link leaves out the model parameter instead of
            // failing.
            if (selectedDevice != null && selectedDevice.SpeakerDevice != null)
            {
                this.TCLinkLabelControl.Text = string.Format(MainResource.FMW_001_03, _ddsBase.GetSupportUrl("support",
                    new Dictionary<string, string> {
                        {"model", selectedDevice.SpeakerDevice.ProductCode()}
                    }));
            }
            else
            {
                this.TCLinkLabelControl.Text = string.Format(MainResource.FMW_001_03, _ddsBase.GetSupportUrl("support"));
            }
        }
        #endregion
    }
}
