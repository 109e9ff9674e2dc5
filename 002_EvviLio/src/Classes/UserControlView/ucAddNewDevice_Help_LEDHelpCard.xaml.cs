/*
 * Displays a help card for the LED colour step, taking its header, body and image choice from that
 * step's view model, which arrives as state. Closing the card returns to the step and re-enables
 * its Next action, while the devices button closes the whole configuration. An email button builds
 * a support link from the package's product code and opens it through the shell, showing any
 * failure in a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using EvviLio.Classes.ViewModel;
using EvviLio.ClassExtentions;
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using DdsBase.Portable;
using Logger.Core;
using System.Windows.Resources;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucAddNewDevice_Help_LEDHelpCard : IHelpCardViewItem
    {
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IUIService m_uiService;
        private vmAddNewDevice_WhatColourIsTheLED viewModel;

        private readonly IDdsBase _ddsBase;

        public ucAddNewDevice_Help_LEDHelpCard()
        {
            InitializeComponent();
            IDdsProvider ddsProvider = new DdsProvider();
            // The DDS base supplies the support URL for the email button.
            _ddsBase = ddsProvider.GetDdsBase();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigHelpCloseAction();
            grdButtons1.IsHitTestVisible = false;
            grdButtons2.IsHitTestVisible = false;
            // Next is re-enabled on the view model that this card shares with the LED colour step.
            viewModel.NextEnabled = true;
        }

        private void btnDevices_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.DeviceConfigCloseAction();
            grdButtons1.IsHitTestVisible = false;
            grdButtons2.IsHitTestVisible = false;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Header.Text = viewModel.CurrentHeaderString;
            Body.Text = viewModel.CurrentBodyString;

            // With no image, the image grid is collapsed and the text may grow to 330; each image
            // type shows its one image and caps the text at 260. Any other value leaves the XAML
            // defaults.
            switch (viewModel.SelectedImageType)
            {
                case ImageType.None:
                    imgGrid.Visibility = Visibility.Collapsed;
                    TextScrollViewer.MaxHeight = 330;
                    break;
                case ImageType.Email:
                    emailBWBtn.Visibility = Visibility.Visible;
                    TextScrollViewer.MaxHeight = 260;
                    break;
                case ImageType.Power:
                    powerImage.Visibility = Visibility.Visible;
                    TextScrollViewer.MaxHeight = 260;
                    break;
                case ImageType.Reset:
                    resetImage.Visibility = Visibility.Visible;
                    TextScrollViewer.MaxHeight = 260;
                    break;
            }
        }

        private void emailBWBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _log.Info("Opening web browser");
                // For example, a package whose ProductCode metadata is X yields the rightnow
                // support URL with model=X, which Process.Start hands to the default handler.
                Process.Start(_ddsBase.GetSupportUrl("rightnow", new Dictionary<string, string> {
                                            {"model", viewModel.Package.MetadataForKey("ProductCode")}
                                        }));
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
                _log.Info("No browser detected");
            }
        }

        #region IHelpCardViewItem
        public void InitializeView(IUIService uiService, object state)
        {
            // The cast throws if the state is not this view model type.
            viewModel = (vmAddNewDevice_WhatColourIsTheLED)state;
            DataContext = viewModel;
            m_uiService = uiService;
        }
        #endregion
    }
}
