/*
 * CreateRowObject returns a new DdsDataDeviceSetupDdsRow on each call. The class has no access
 * modifier, so it is internal to its assembly.
 */
using System;
using System.Windows;
using RenviNix.Interfaces;
using EvviLio.Classes.ViewModel;
using DdsBase;

namespace EvviLio.Dds
{
    class DDSData_DeviceSetup
    {
        public string TableName
        {
            get { return (""); }
        }

        public object CreateRowObject()
        {
            return new DdsDataDeviceSetupDdsRow();
        }

        public void SendDeviceInfoData(ISpeakerDevice speaker, vmAddDeviceSetup_SendingInfo viewModel)
        {
        }

        private void GetBssid(Object stateData)
        {
        }
    }
}
