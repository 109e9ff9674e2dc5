/*
 * Confirms that a device was updated. InitializeView records this state with the UI service and
 * keeps the service, so that Done can close the device configuration.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.UserControlView
{
  /// <summary>
  /// Interaction logic for ucRegisterDevice_DeviceUpdated.xaml
  /// </summary>
  public partial class ucRegisterDevice_DeviceUpdated : UserControl, IRegisterDeviceViewItem
  {
    private IUIService m_uiService;

    #region Constructors

    public ucRegisterDevice_DeviceUpdated()
    {
      InitializeComponent();
    }

    #endregion

    #region Commands

    private void btnDone_Click(object sender, RoutedEventArgs e)
    {
      // Depends on InitializeView having run, since that is the only place m_uiService is set.
      m_uiService.DeviceConfigCloseAction();
    }

    #endregion

    #region View Item Initialisation

    public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
    {
      m_uiService = uiService;
      m_uiService.CurrentRegistrationState = RegisterDeviceViewItem.RegisterDevice_DeviceUpdated;
    }

    #endregion
  }
}
