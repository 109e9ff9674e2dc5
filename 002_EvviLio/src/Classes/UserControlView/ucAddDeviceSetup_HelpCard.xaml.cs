/*
 * Shows a help card whose header and body text come from a string array passed as state.
 * InitializeView must run before the control loads, because the Loaded handler reads that array.
 * The close button then hands control back to the UI service.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.ClassExtentions;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using SpeakerInformationManager;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAddDeviceSetup_HelpCard.xaml
    /// </summary>
    public partial class ucAddDeviceSetup_HelpCard : UserControl, IHelpCardViewItem
    {
        IUIService m_uiService;
        string[] headerContentArray;

        public ucAddDeviceSetup_HelpCard()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The state array needs at least two elements: index 0 is the header and index 1 is
            // the body.
            this.txtHeader.Text = this.headerContentArray[0];
            this.txtContent.Text = this.headerContentArray[1];
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Turning off hit testing stops further clicks, so the close action runs only once.
            this.btnClose.IsHitTestVisible = false;
            m_uiService.DeviceConfigHelpCloseAction();
        } 

        #region ISubView implementation

        public void InitializeView(IUIService uiService, object state)
        {
            m_uiService = uiService;
            this.headerContentArray = (string[])state;
        }
        #endregion  

    } 
}
