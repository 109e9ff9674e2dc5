/*
 * Handles a serial number submitted for a speaker that was not found. On submit it searches the
 * customer's registered speakers for that serial, then either updates the matched registration's
 * MAC address or registers the device as new. Results come back through static registration
 * events, which the control attaches to while loaded and detaches from when unloaded, and each
 * handler asks the UI service to load the next registration view. InitializeView must run before
 * any button is pressed, because it supplies the UI service, the selected device and the view
 * model that the handlers use.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using EvviLio.Classes.ViewModel;
using EvviLio.ClassExtentions;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using Rallerix.SupportReg;
using Logger.Core;

namespace EvviLio.Classes.UserControlView
{
  /// <summary>
  /// Interaction logic for ucRegisterDevice_DeviceNotFound.xaml
  /// </summary>
  public partial class ucRegisterDevice_DeviceNotFound : UserControl, IRegisterDeviceViewItem
  {
    private readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    private IUIService m_uiService;
    /// <summary>
    /// Supplies the serial number to check and the loader flag; it is reused from state data only
    /// when that object is exactly this type.
    /// </summary>
    private vmRegisterDevice_DeviceNotFound ViewModel;
    private ISpeakerDeviceViewItem _speakerDevice;
    /// <summary>
    /// Set by CheckPath to the matched registration, so a retry after a failed update targets the
    /// same record.
    /// </summary>
    private DeviceRegistration _deviceRegistration;

    #region Constructors

    public ucRegisterDevice_DeviceNotFound()
    {
      InitializeComponent();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // These events are static, so the Unloaded handler must detach them; otherwise they would
      // stay attached after the control leaves the visual tree.
      CustomerRegistration.FinishedRegisterDeviceEvent += FinishedRegisterDevice;
      CustomerRegistration.FailedRegisterDeviceEvent += FailedRegisterDevice;

      DeviceRegistration.FinishedUpdateDeviceEvent += FinishedUpdateDevice;
      DeviceRegistration.FailedUpdateDeviceEvent += FailedUpdateDevice;
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
      CustomerRegistration.FinishedRegisterDeviceEvent -= FinishedRegisterDevice;
      CustomerRegistration.FailedRegisterDeviceEvent -= FailedRegisterDevice;

      DeviceRegistration.FinishedUpdateDeviceEvent -= FinishedUpdateDevice;
      DeviceRegistration.FailedUpdateDeviceEvent -= FailedUpdateDevice;
    }
    #endregion

    #region Commands

    private void btnRegLater_Click(object sender, RoutedEventArgs e)
    {
      // Stops further clicks on the button grid once closing has begun.
      grdButtons.IsHitTestVisible = false;
      m_uiService.DeviceConfigCloseAction();
    }

    private void btnSubmit_Click(object sender, RoutedEventArgs e)
    {
      // Only the update handlers clear this flag again.
      ViewModel.ShowLoader = true;
      CheckPath();
    }
    #endregion

    #region Events
    private void TextBoxBase_OnTextChanged(object sender, TextChangedEventArgs e)
    {
      // Pushes each keystroke into the bound property at once, rather than waiting for the
      // TextBox.Text default of updating on focus loss.
      BindingExpression exp = serialTextBox.GetBindingExpression(TextBox.TextProperty);
      if (exp == null) return;
      exp.UpdateSource();
    }

    #endregion

    #region View Item Initialisation

    public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
    {
      m_uiService = uiService;
      _speakerDevice = selectedDevice;
      m_uiService.CurrentRegistrationState = RegisterDeviceViewItem.RegisterDevice_DeviceNotFound;

      if (stateData != null)
      {
        ViewModel = stateData.GetType() == typeof(vmRegisterDevice_DeviceNotFound) ? (vmRegisterDevice_DeviceNotFound)stateData : new vmRegisterDevice_DeviceNotFound();
      }
      else
      {
        ViewModel = new vmRegisterDevice_DeviceNotFound();
      }
      DataContext = ViewModel;
    }
    #endregion

    #region DDS Registration Service Calls

    private void CheckPath()
    {
      // If several speakers share the serial, the loop leaves the last match in
      // _deviceRegistration; with no match, the register path runs instead.
      bool deviceRegistered = false;
      if (DDS_Registration.Instance.Customer.Speakers != null)
      {
        foreach (
            DeviceRegistration registeredDevice in
                DDS_Registration.Instance.Customer.Speakers.Where(
                    registeredDevice => registeredDevice.SerialNo == ViewModel.PassedSerialNumber))
        {
          deviceRegistered = true;
          _deviceRegistration = registeredDevice;
        }    
      }

      if (deviceRegistered)
      {
        _log.Info("CheckPath:: Update Device Path");
        RunUpdateDevice(_deviceRegistration);
      }
      else
      {
        _log.Info("CheckPath:: Register Device Path");
        RunRegisterDevice();
      }
    }

    private void RunRegisterDevice()
    {
      // Sends today's date at midnight as the purchase date, parsed back from its short date
      // string in the current culture.
      var purchaseDate = DateTime.Parse(DateTime.Today.Date.ToShortDateString());
      DDS_Registration.Instance.Customer.RegisterDevice(_speakerDevice.SpeakerDevice.MacAddress, purchaseDate, ViewModel.PassedSerialNumber);
    }

    private void FinishedRegisterDevice(object sender, DdsRegistrationEventArgs e)
    {
      // Starts synchronizing before the success view is loaded.
      DDS_Registration.Instance.BeginSynchronizing();
      m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_Successful);
    }

    private void FailedRegisterDevice(object sender, DdsRegistrationEventArgs e)
    {
      _log.ErrorFormat("FailedRegisterDevice:: Response code {0}", e.code);

      // EXISTING_EMAIL reloads this same view. NONE shows a prompt where the middle button retries
      // registration and any other choice loads could-not-register. Any other code goes straight
      // to could-not-register.
      switch (e.code)
      {
        case ResponseCode.EXISTING_EMAIL:
          m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_DeviceNotFound);
          break;
        case ResponseCode.NONE:
          if (m_uiService.LoadErrorMessageBox(MainResource.EDT_010_01, MainResource.REG_014_01, MainResource.CTA_004 ,MainResource.CTA_025) == ErrorMessageButtons.MiddleButton)
          {
            RunRegisterDevice();
          }
          else
          {
            m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_CouldNotRegister);
          }
          break;
        default:
          m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_CouldNotRegister);
          break;
      }
    }

    private void RunUpdateDevice(DeviceRegistration device)
    {
      // Sends the selected speaker's MAC, as returned by SmallMACAddress, to the matched
      // registration; the outcome arrives through FinishedUpdateDeviceEvent or
      // FailedUpdateDeviceEvent.
      device.UpdateMacAddress(_speakerDevice.SpeakerDevice.SmallMACAddress());
    }

    private void FinishedUpdateDevice(object sender, DdsRegistrationEventArgs e)
    {
      ViewModel.ShowLoader = false;
      m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_DeviceUpdated);
    }

    private void FailedUpdateDevice(object sender, DdsRegistrationEventArgs e)
    {
      _log.ErrorFormat("FailedUpdateDevice:: Response code {0}", e.code);
      ViewModel.ShowLoader = false;
      // For NONE, the middle button retries the update with the stored registration and any other
      // choice keeps this view; other codes load could-not-register.
      switch (e.code)
      {
        case ResponseCode.NONE:
          if (m_uiService.LoadErrorMessageBox(MainResource.EDT_010_01, MainResource.REG_014_01, MainResource.CTA_004, MainResource.CTA_025) == ErrorMessageButtons.MiddleButton)
          {
            RunUpdateDevice(_deviceRegistration);
          }
          else
          {
            ViewModel.ShowLoader = false;
          }
          break;
        default:
          m_uiService.LoadRegisterDeviceViewItem(RegisterDeviceViewItem.RegisterDevice_CouldNotRegister);
          break;
      }
    }
    #endregion
  }
}
