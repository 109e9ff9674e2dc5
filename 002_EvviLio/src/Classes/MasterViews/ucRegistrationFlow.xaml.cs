using System.Windows.Controls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;

namespace EvviLio.Classes.MasterViews
{
    /// <summary>
    /// Registration master view (RegisterDevice_MasterView): the frame the registration steps are
    /// shown in. The UI service builds and initializes each step through the factory, then hands
    /// it over either with ShowStep or as the stateData of InitializeView.
    /// </summary>
    public partial class ucRegistrationFlow : UserControl, IRegisterDeviceViewItem
    {
        public ucRegistrationFlow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Replaces the step shown; the step must be one of the registration views.
        /// </summary>
        public void ShowStep(IRegisterDeviceViewItem step)
        {
            registrationStepHost.Content = step;
        }

        #region IRegisterDeviceViewItem

        /// <summary>
        /// A step handed in as stateData is shown at once; any other state leaves the frame as it
        /// is.
        /// </summary>
        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData = null)
        {
            IRegisterDeviceViewItem step = stateData as IRegisterDeviceViewItem;
            if (step != null)
            {
                ShowStep(step);
            }
        }

        #endregion
    }
}
