/*
 * Wraps one speaker device, which can only be set through SetSpeakerDevice together with the UI
 * service.
 */
using RenviNix.Interfaces;

namespace EvviLio.Interfaces.View
{
	public interface ISpeakerDeviceViewItem
	{
		ISpeakerDevice SpeakerDevice { get; }
		void SetSpeakerDevice(ISpeakerDevice pDevice, IUIService uiService);
        void ShowHideLine(bool show);
    }
}
