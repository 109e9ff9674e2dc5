/*
 * Second driver-installation step: on load it shows where the drivers folder sits beside the
 * running assembly, and otherwise passes the injected state object on to the third step, or closes
 * the configuration on Cancel.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Common.Enums;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;

namespace EvviLio.Classes.UserControlView
{
	/// <summary>
	/// Interaction logic for ucFirmware_InstallNewDrivers_2.xaml
	/// </summary>
	public partial class ucFirmware_InstallNewDrivers_2 : UserControl, IFirmwareUpdateViewItem
	{
		private IUIService m_uiService;
		private object passedStateData;
		
		public ucFirmware_InstallNewDrivers_2()
		{
			InitializeComponent();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{			
			// Takes the parent directory of the executing assembly and appends a drivers
			// subfolder, so an assembly in folder X gives "X\drivers"; the DirectoryInfo is
			// inserted through its string form.
			string bodyText = string.Format("{0}\\drivers",Directory.GetParent(Assembly.GetExecutingAssembly().Location));
			// The resource is a format string whose first placeholder receives that path.
			Body.Text = string.Format(MainResource.FMW_005_01, bodyText);
		}

		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			m_uiService.LoadFirmwareUpdateViewItem(FirmwareUpdateViewItem.Firmware_InstallNewDrivers_3, passedStateData);
			grdButtons.IsHitTestVisible = false;
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			m_uiService.DeviceConfigCloseAction();
			grdButtons.IsHitTestVisible = false;
		}


		public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
		{
			m_uiService = uiService;
			passedStateData = stateData;
		}
	}
}
