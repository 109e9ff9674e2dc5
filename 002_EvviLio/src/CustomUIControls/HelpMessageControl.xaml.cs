/*
 * A help panel: Title and Message write directly to two text blocks, and the close button calls
 * DeviceConfigHelpCloseAction on the IUIService given to InitializeView.
 */
using System.Windows;
using System.Windows.Controls;
using EvviLio.Interfaces;

namespace EvviLio.CustomUIControls
{
    public partial class HelpMessageControl : UserControl
    {
        IUIService m_uiService;

        public HelpMessageControl()
        {
            InitializeComponent();
        }

        public string Title
        {
            get
            {
                return txtTitle.Text;
            }
            set
            {
                txtTitle.Text = value;
            }
        }

        public string Message
        {
            get
            {
                return txtMessage.Text;
            }
            set
            {
                txtMessage.Text = value;
            }
        }

        public void InitializeView(IUIService uiService)
        {
            m_uiService = uiService;
        }

        /// <summary>
        /// Runs on every Loaded and resets mainGrid to 368 wide by 514 high, replacing any size set
        /// on it earlier.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            mainGrid.Height = 514d;
            mainGrid.Width = 368d;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Before InitializeView has run, or after it was passed null, a close click does
            // nothing.
            if (m_uiService != null)
            {
                m_uiService.DeviceConfigHelpCloseAction();
            }
        }
    }
}
