/*
 * A WPF step in the add-device flow that asks the user which colour the speaker's LED shows. The
 * constructor builds the view model and makes it the data context. The host must call
 * InitializeView before Loaded runs, because Loaded uses the UI service and the package that
 * InitializeView stores. Loaded disables Next, reads the package's marketing name for the header
 * and picks one of two LED panel sets. Clicking an LED grid highlights it and enables Next, which
 * opens a help card. While loaded, a wireless event reporting no wireless moves the flow to the
 * no-wifi step.
 */
using EvviLio.CustomUIControls;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using EvviLio.Classes.Controller;
using EvviLio.Classes.ViewModel;
using EvviLio.ClassExtentions;
using EvviLio.Common;
using EvviLio.Common.Enums;
using EvviLio.Resources;
using SpeakerInformationManager;
using System.Windows;
using System.Windows.Media.Animation;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAddNewDevice_WhatColourIsTheLED.xaml
    /// </summary>
    public partial class ucAddNewDevice_WhatColourIsTheLED : UserControl, IDeviceConfigViewItem
    {
        /// <summary>
        /// The highlight rectangle inside the last clicked LED grid. It stays null until the first
        /// click and is kept so the previous highlight can be collapsed, which leaves at most one
        /// highlight visible.
        /// </summary>
        private Rectangle currentRectangle;
        private IUIService m_uiService;
        private vmAddNewDevice_WhatColourIsTheLED viewModel;

        #region Initialisation

        public ucAddNewDevice_WhatColourIsTheLED()
        {
            // The view model exists from construction, so InitializeView can set Package on it
            // before Loaded reads it.
            viewModel = new vmAddNewDevice_WhatColourIsTheLED();
            DataContext = viewModel;

            InitializeComponent();
        }

		/// <summary>
		/// stateData must be a SpeakerInfoPackage, or the cast throws InvalidCastException.
		/// </summary>
		public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
		{
			m_uiService = uiService;
            viewModel.Package = (SpeakerInfoPackage)stateData;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The handler is attached through the type name, so it lives on a static event and
			// holds a reference to this control. Unloaded detaches it so a control that is no
			// longer shown cannot trigger navigation.
			WirelessStateController.WirelessFoundEvent += WirelessStateController_WirelessFoundEvent;

			m_uiService.CurrentUPnPState = DeviceConfigViewItem.AddNewDevice_WhatColourIsTheLED;

			// Next stays disabled until SelectLED records a choice.
			viewModel.NextEnabled = false;
            // The marketing name drives both the header text and the switch in SetupLEDS, so it
            // must be read before SetupLEDS runs.
            viewModel.CurrentSpeakerType = viewModel.Package.MetadataForKey("marketing_name");

            headerTextBox.Text = string.Format(MainResource.SET_035_01, viewModel.CurrentSpeakerType);

		    SetupLEDS();
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			WirelessStateController.WirelessFoundEvent -= WirelessStateController_WirelessFoundEvent;
		}

		#endregion

		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			// The help card receives the whole view model, which carries the chosen LED in
			// CurrentLED and the package.
			m_uiService.LoadHelpCardViewItem(ConfigHelpCardViewItem.AddNewDevice_Help_LEDHelpCard, viewModel);
			viewModel.NextEnabled = false;
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			m_uiService.DeviceConfigCloseAction();
			viewModel.NextEnabled = false;
		}

        /// <summary>
        /// Each LED grid's mouse handler calls this. The grid's Name becomes the recorded LED, so
        /// renaming a grid in XAML changes the value passed on.
        /// </summary>
        private void SelectLED(object sender, MouseButtonEventArgs e)
        {
            var grid = (Grid)sender;

            if (currentRectangle != null)
            {
                currentRectangle.Visibility = Visibility.Collapsed;
            }
            
            // The first Rectangle child of the clicked grid serves as its highlight.
            currentRectangle = grid.Children.OfType<Rectangle>().FirstOrDefault();
            currentRectangle.Visibility = Visibility.Visible;
            viewModel.CurrentLED = grid.Name;
            viewModel.NextEnabled = true;
        }

		private void WirelessStateController_WirelessFoundEvent(object sender, WirelessStateController.WirelessFoundEventArgs e)
		{
			// Only a false result navigates. A true result leaves this step in place.
			if (e.FoundWireless == false)
			{
				m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddDeviceSetup_NoWifi, viewModel.Package);
			}
		}

		#region Setup LEDS

		private void SetupLEDS()
		{
          // Only the "Zeppelin Wireless" name selects the second panel set. Every other name,
          // including one that matches no case, uses the first set.
          bool isWirelessMusicSystem = true;

            switch (viewModel.CurrentSpeakerType)
            {
                case "Z2":
                    this.SolidGreen.Visibility = Visibility.Hidden;
                    break;

                case "A7":
                    this.SolidBlue.Visibility = Visibility.Hidden;
                    break;

                case "A5":
                    this.SolidBlue.Visibility = Visibility.Hidden;
                    this.SolidGreen.Visibility = Visibility.Hidden; 
                    break;

                case "Zeppelin Wireless":
                    isWirelessMusicSystem = false;
                    break;
            }

            #region Wireless Music System / Z4

		    if (isWirelessMusicSystem)
            {
                WmsTopPanel.Visibility = Visibility.Visible;
                WmsBottomPanel1.Visibility = Visibility.Visible;
                WmsBottomPanel2.Visibility = Visibility.Visible;
                
                Zd2bTopPanel.Visibility = Visibility.Hidden;
                Zd2bBottomPanel.Visibility = Visibility.Hidden;

                // The solid yellow entry appears only when the package's "wac" metadata is exactly
                // "1". Collapsed, unlike Hidden, gives up its space.
                SolidYellow.Visibility = viewModel.Package.MetadataForKey("wac") == @"1" ? Visibility.Visible : Visibility.Collapsed;      
     
                // Each image goes from its WPF source to a System.Drawing bitmap, through
                // Helper.TintImage with per-colour arguments, and back to a BitmapSource. The
                // input is the image's current Source, so a second run of SetupLEDS starts from
                // the image the first run produced.
                imgSolidYellow.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(imgSolidYellow.Source), 1, 1, 0, 0.85f));    
                imgFlashYellow.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(imgFlashYellow.Source), 1, 1, 0, 0.85f));
                imgSolidRed.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(imgSolidRed.Source), 1, 0, 0, 0.85f));
                imgFlashRed.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(imgFlashRed.Source), 1, 0, 0, 0.85f));
                imgPulseRed.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(imgPulseRed.Source), 1, 0, 0, 0.85f));
                imgSolidPurple.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(imgSolidPurple.Source), 1, 0, 1, 0.85f));
                imgFlashPurple.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(imgFlashPurple.Source), 1, 0, 1, 0.85f));
                imgSolidBlue.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(imgSolidBlue.Source), 0, 0.6f, 1, 0.85f));
                imgSolidGreen.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(imgSolidGreen.Source), 0, 1.5f, 0, 0.85f));
                imgSolidOrange.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(imgSolidOrange.Source), 1, 0.74f, 0, 0.85f));

                // FindResource looks each storyboard up by key and throws if the key is missing.
                // Begin(target) runs the storyboard against that one image.
                var pulseRedStoryboard = ((Storyboard)this.FindResource("PulseStoryboard"));
                pulseRedStoryboard.Begin(imgPulseRed);
		        
                var flashRedStoryboard = ((Storyboard)this.FindResource("FlashRedConstantStoryboard"));
                flashRedStoryboard.Begin(imgFlashRed);

                var flashPurpleStoryboard = ((Storyboard)this.FindResource("FlashConstantStoryboard"));
                flashPurpleStoryboard.Begin(imgFlashPurple);

                // FlashStoryboard is also the storyboard used for the orange and double-flash red
                // images in the other branch.
                var flashYellowStoryboard = ((Storyboard)this.FindResource("FlashStoryboard"));
                flashYellowStoryboard.Begin(imgFlashYellow);
		    }
                #endregion

            #region Zeppelin 2b

            else
            {
                // This branch mirrors the first one: it swaps which panels are visible and tints a
                // different set of images.
                WmsTopPanel.Visibility = Visibility.Hidden;
                WmsBottomPanel1.Visibility = Visibility.Hidden;
                WmsBottomPanel2.Visibility = Visibility.Hidden;
                
                Zd2bTopPanel.Visibility = Visibility.Visible;
                Zd2bBottomPanel.Visibility = Visibility.Visible;

                Zd2bimgPulsingGreen.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(Zd2bimgPulsingGreen.Source), 0, 1.5f, 0, 0.85f));
                Zd2bimgPulsingRed.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(Zd2bimgPulsingRed.Source), 1, 0, 0, 0.85f));
                Zd2bimgDimGreen.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(Zd2bimgDimGreen.Source), 0, 0.75f, 0, 0.85f));
                Zd2bimgDimOrange.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(Zd2bimgDimOrange.Source), 0.75f, 0.5f, 0, 0.85f));
                Zd2bimgFlashingOrange.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(Zd2bimgFlashingOrange.Source), 1, 0.74f, 0, 0.85f));
                Zd2bimgDoubleFlashRed.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(Zd2bimgDoubleFlashRed.Source), 1, 0, 0, 0.85f));
                Zd2bimgDimRed.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(Zd2bimgDimRed.Source), 0.75f, 0, 0, 0.85f));
                Zd2bimgSolidWhite.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(Zd2bimgSolidWhite.Source), 1, 1, 1, 0.85f));
                Zd2bimgSolidYellow.Source = ImageExtentions.ToBitmapSource(Helper.TintImage((System.Drawing.Bitmap)ImageExtentions.ToSystemDrawing(Zd2bimgSolidYellow.Source), 1, 1, 0, 0.85f));

                #region Start Storyboards

                // One storyboard instance is started twice, each time with a different image as
                // its target, so the pulsing green and pulsing red images animate separately.
                var pulseStoryboard = ((Storyboard)this.FindResource("PulseStoryboard"));
                pulseStoryboard.Begin(Zd2bimgPulsingGreen);

                pulseStoryboard.Begin(Zd2bimgPulsingRed);

                // The flashing orange and double-flash red images share FlashStoryboard in the
                // same way.
                var flashStoryboard = ((Storyboard)this.FindResource("FlashStoryboard"));
                flashStoryboard.Begin(Zd2bimgFlashingOrange);

                flashStoryboard.Begin(Zd2bimgDoubleFlashRed);
                #endregion
            }
		    #endregion
		}
		#endregion    
    }
}
