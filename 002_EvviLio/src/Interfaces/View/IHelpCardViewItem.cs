/*
 * Help cards are initialized without any device, with only the UI service and optional state.
 */
namespace EvviLio.Interfaces.View
{
	public interface IHelpCardViewItem
	{
		void InitializeView(IUIService uiService, object stateData = null);
	}
}
