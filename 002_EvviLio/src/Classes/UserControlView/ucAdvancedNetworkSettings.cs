/*
 * Edits a network's address mode (DHCP or static) together with its IP address, subnet mask and
 * router, and reports OK or Cancel through the OnOkClick and OnCancelClick callbacks. Assigning
 * CurrentSelectedNetwork loads the radio buttons and fields, disables OK and clones the network
 * into NewCreatedNetwork. OK validates the edits on a further clone and copies them into
 * NewCreatedNetwork only if they are valid. OnDataChange keeps OK enabled only while the entered
 * addresses parse. Loading subscribes to static IPAddressControl events and unloading
 * unsubscribes, and the handlers act only while this view is current and the mouse is inside it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvviLio.Interfaces;
using Logger.Core;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using EvviLio.Classes.Controller;
using EvviLio.Common;
using EvviLio.Classes.Model;
using RenviNix.Interfaces;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAdvancedNetworkSettings.xaml
    /// </summary>
    public partial class ucAdvancedNetworkSettings : UserControl
    {
        private IUIService m_uiService;
        private NetworkDetailsModel _currentSelectedNetwork;
        /// <summary>
        /// Control that raised the last handled address error; IpAddressGainedFocus returns focus
        /// to it once and then clears it.
        /// </summary>
        private CustomUIControls.IPAddressControl _lastControl;

        /// <summary>
        /// True only while static mode is checked; OK and Cancel reset it, so later address errors
        /// are ignored.
        /// </summary>
        private bool IsCurrentView { get; set; }
        private bool MouseIsInside { get; set; }
        /// <summary>
        /// Working copy of the selected network; the original is not modified by OK.
        /// </summary>
        public NetworkDetailsModel NewCreatedNetwork { get; set; }


        public Action<object, RoutedEventArgs> OnOkClick;
        public Action<object, RoutedEventArgs> OnCancelClick;


        public ucAdvancedNetworkSettings()
        {
            InitializeComponent();
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService)
        {
            m_uiService = uiService;
        }


        /// <summary>
        /// Hides the title and buttons and locks every input. Addresses are filled whenever a
        /// network is set, whether or not it uses static IP.
        /// </summary>
        public void SetReadOnly()
        {
            titleAndButtons.Visibility = Visibility.Collapsed;
            rdoDHCP.IsEnabled = false;
            rdoStatic.IsEnabled = false;
            txtIPAddress.IsReadOnly = true;
            txtSubnetMask.IsReadOnly = true;
            txtRouter.IsReadOnly = true;

            if (CurrentSelectedNetwork != null)
            {
            
                txtIPAddress.SetIPAddress(CurrentSelectedNetwork.IPAddress);
                txtSubnetMask.SetIPAddress(CurrentSelectedNetwork.SubnetMask);
                txtRouter.SetIPAddress(CurrentSelectedNetwork.Router);
            }
            
        }
        internal NetworkDetailsModel CurrentSelectedNetwork
        {
            get { return _currentSelectedNetwork; }
            set
            {
                _currentSelectedNetwork = value;
                if (_currentSelectedNetwork != null)
                {
                    // Clearing both first makes the next assignment a change from false, so the
                    // radio's Checked state is raised again even when the mode is unchanged.
                    rdoDHCP.IsChecked = false;
                    rdoStatic.IsChecked = false;
                    
                    rdoStatic.IsChecked = _currentSelectedNetwork.IsStaticIP;
                    rdoDHCP.IsChecked = !rdoStatic.IsChecked;
                    if (_currentSelectedNetwork.IsStaticIP)
                    {
                        txtIPAddress.SetIPAddress(_currentSelectedNetwork.IPAddress);
                        txtSubnetMask.SetIPAddress(_currentSelectedNetwork.SubnetMask);
                        txtRouter.SetIPAddress(_currentSelectedNetwork.Router);
                    }
                    // OK starts disabled after loading, even though the Checked handler may have
                    // already re-enabled it through OnDataChange.
                    btnAdvanceSettingsOK.IsEnabled = false;

                    //Clone the selected network to edit and return if we select save
                    NewCreatedNetwork = _currentSelectedNetwork.Clone();
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
  


            // Every change in the three address controls rechecks whether OK may be enabled.
            txtIPAddress.OnIPAddress = OnDataChange;
            txtSubnetMask.OnIPAddress = OnDataChange;
            txtRouter.OnIPAddress = OnDataChange;

            //Resize fonts
            lblAddressSetup.FontSize = Helper.ResizeText(lblAddressSetup, "Arial", 14, 13);

            TextBlock txt = new TextBlock { FontSize = rdoStatic.FontSize, Width = 74, Text = rdoStatic.Content.ToString() };

            rdoStatic.FontSize = Helper.ResizeText(txt, "Arial", 14, 14);


            // These events are static, so each loaded instance hears errors from every
            // IPAddressControl; Unloaded must remove the handlers to avoid keeping this control
            // referenced.
            CustomUIControls.IPAddressControl.IPAddressError += IPAddressErrorCalled;
            CustomUIControls.IPAddressControl.IPAddressGainedFocus += IpAddressGainedFocus;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            CustomUIControls.IPAddressControl.IPAddressError -= IPAddressErrorCalled;
            CustomUIControls.IPAddressControl.IPAddressGainedFocus -= IpAddressGainedFocus;
        }

        private void UserControl_OnMouseEnter(object sender, MouseEventArgs e)
        {
            MouseIsInside = true;
        }

        private void UserControl_OnMouseLeave(object sender, MouseEventArgs e)
        {
            MouseIsInside = false;
        }

        private void rdoNetworkAddressType_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire during InitializeComponent, before rdoStatic has been assigned.
            if (rdoStatic == null)
            {
                return;
            }
            // The checked radio stops taking hits, so clicking it again has no effect.
            rdoDHCP.IsHitTestVisible = !Convert.ToBoolean(rdoDHCP.IsChecked);
            rdoStatic.IsHitTestVisible = !Convert.ToBoolean(rdoStatic.IsChecked);

            txtIPAddress.IsReadOnly = !Convert.ToBoolean(rdoStatic.IsChecked);
            txtSubnetMask.IsReadOnly = !Convert.ToBoolean(rdoStatic.IsChecked);
            txtRouter.IsReadOnly = !Convert.ToBoolean(rdoStatic.IsChecked);
            IsCurrentView = Convert.ToBoolean(rdoStatic.IsChecked);

            // DHCP shows the resource text in all three fields; static mode clears them for entry.
            txtIPAddress.Text = txtSubnetMask.Text = txtRouter.Text = Convert.ToBoolean(rdoDHCP.IsChecked) ? MainResource.EDT_014_01 : string.Empty;


            OnDataChange();

        }

        private void btnAdvanceSettingsCancel_Click(object sender, RoutedEventArgs e)
        {
            IsCurrentView = false;
            
            if (OnCancelClick != null)
            {
                OnCancelClick(sender, e);
            }
        }
        private void btnAdvanceSettingsOK_Click(object sender, RoutedEventArgs e)
        {
            IsCurrentView = false;

            //if network is selected check IP we may supply wrong numbers
            if (_currentSelectedNetwork != null)
            {
                // Validation runs on a clone, so an invalid entry leaves NewCreatedNetwork
                // untouched and the dialog stays open without calling OnOkClick.
                NetworkDetailsModel checkNetwork = _currentSelectedNetwork.Clone();
                checkNetwork.Password = "Password"; //value could not give right check without password ;
                checkNetwork.IsStaticIP = Convert.ToBoolean(rdoStatic.IsChecked);
                checkNetwork.IPAddress = txtIPAddress.GetIPAddress();
                checkNetwork.SubnetMask = txtSubnetMask.GetIPAddress();
                checkNetwork.Router = txtRouter.GetIPAddress();

                if (!checkNetwork.IsValid)
                {
                    m_uiService.LoadErrorMessageBox(MainResource.EDT_010_01, checkNetwork.GetErrorMessage(), MainResource.CTA_012, string.Empty, string.Empty);
                    return;
                }

                //save if valid
                NewCreatedNetwork.IsStaticIP = checkNetwork.IsStaticIP;
                NewCreatedNetwork.IPAddress = checkNetwork.IPAddress;
                NewCreatedNetwork.SubnetMask = checkNetwork.SubnetMask;
                NewCreatedNetwork.Router = checkNetwork.Router;

            }
            
            if (OnOkClick != null)
            {
                OnOkClick(sender, e);
            }
        }


        /// <summary>
        /// Runs the error's fireAction only for this view when static mode is on and the mouse is
        /// over it, and records the sender so that focus can be restored.
        /// </summary>
        private void IPAddressErrorCalled(object sender, CustomUIControls.IPAddressControl.IPAddressEventArgs e)
        {
            if (IsCurrentView && MouseIsInside)
            {
                if(e.fireAction!=null)
                {
                    _lastControl = sender as CustomUIControls.IPAddressControl;
                    e.fireAction();
                }
                
            }
        }


        /// <summary>
        /// Does nothing unless IPAddressErrorCalled has recorded a control first; it refocuses that
        /// control's inner text box one time only.
        /// </summary>
        private void IpAddressGainedFocus(object sender, EventArgs e)
        {
            if (_lastControl == null)
            {
                return;
            }
            _lastControl.txtIPAddress.Focus();
            _lastControl = null;
        }


        /// <summary>
        /// Disable the OK if we do not have correct data
        /// </summary>
        void OnDataChange()
        {
            bool enable = false;

            try
            {
                //Do not validate if we choose DHCP
                if (Convert.ToBoolean(rdoDHCP.IsChecked))
                {
                    enable = true;
                    return;
                }

                //Validation of IP 4 different ways
                if (txtIPAddress.GetIPAddress() == null)
                {
                    return;
                }

                if (txtSubnetMask.GetIPAddress() == null) 
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(txtRouter.Text) || txtRouter.GetIPAddress() == null)
                {
                    return;
                }
                enable = true;
            
            }
            finally
            {
                btnAdvanceSettingsOK.IsEnabled = enable;
            }


        }



    }
}
