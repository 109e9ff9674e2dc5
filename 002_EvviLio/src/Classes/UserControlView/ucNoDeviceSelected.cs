/*
 * Config view item whose code only records the selected device item and UI service passed to
 * InitializeView; the stateData argument is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using RenviNix.Interfaces;
using EvviLio.Classes.Model;
using EvviLio.Common;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using System.Security.Cryptography;
using Brush = System.Windows.Media.Brush;
using EvviLio.Classes.Controller;


namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucNoDeviceSelected.xaml
    /// </summary>
    public partial class ucNoDeviceSelected : UserControl, IDeviceConfigViewItem
    {
        private IUIService m_uiService;
        private ISpeakerDeviceViewItem m_pDevice;
        public ucNoDeviceSelected()
        {
            InitializeComponent();
        }
        #region Interface Override Methods

        /// <summary>
        /// Stores both arguments without validating them; a null selectedDevice or uiService is
        /// kept as is.
        /// </summary>
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_pDevice = selectedDevice;
            m_uiService = uiService;

        }

        #endregion
    }//end class
}//end namespace
