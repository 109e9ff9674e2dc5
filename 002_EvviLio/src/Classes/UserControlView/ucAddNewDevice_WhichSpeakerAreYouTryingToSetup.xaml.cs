/*
 * Builds a list of selectable speaker tiles grouped by series, and hands the chosen speaker's
 * package to the next setup page. InitializeView stores the UI service and adds one tile per
 * catalogue package. AddPackage finds or creates a series panel and appends a Grid whose name
 * encodes the product code and colour. Clicking a tile runs SelectSpeaker, which decodes that
 * name, looks up the package and moves the highlight. While loaded, the control listens for
 * wireless results and jumps to the no-WiFi page on a miss; InitializeView must run before Loaded,
 * because Loaded uses m_uiService.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using EvviLio.Classes.Controller;
using EvviLio.Common.Enums;
using EvviLio.Interfaces;
using EvviLio.Interfaces.View;
using EvviLio.Resources;
using SpeakerInformationManager;

namespace EvviLio.Classes.UserControlView
{
    /// <summary>
    /// Interaction logic for ucAddNewDevice_WhichSpeakerAreYouTryingToSetup.xaml
    /// </summary>
    public partial class ucAddNewDevice_WhichSpeakerAreYouTryingToSetup : UserControl, IDeviceConfigViewItem
    {
        #region Variables

        // Interface to update the view
        private IUIService m_uiService;

        /// <summary>
        /// Highlight rectangle of the selected tile. SelectSpeaker hides the previous one before
        /// showing the new one, so at most one tile looks selected.
        /// </summary>
        private Rectangle _currentSpeaker;

        /// <summary>
        /// Package of the selected tile, null until a tile is clicked. SelectSpeaker sets it and
        /// enables btnNext, and btnNext_Click passes it as state to the PlugInYourSpeaker page.
        /// </summary>
        private SpeakerInfoPackage _speakerPackage;

        #endregion

        #region Constructor
        /// <summary>
        /// STANDARD CONSTRUCTOR
        /// </summary>
        public ucAddNewDevice_WhichSpeakerAreYouTryingToSetup()
        {
            InitializeComponent();
        }

        #endregion

        #region Events

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The event is static, so it holds a reference to this control until Unloaded removes
            // the handler. Without that removal, the handler would keep running after the page is
            // gone.
            WirelessStateController.WirelessFoundEvent += WirelessStateController_WirelessFoundEvent;
            // Tells the UI service that this page is now the current setup step.
            m_uiService.CurrentUPnPState = DeviceConfigViewItem.AddNewDevice_WhichSpeakerAreYouTryingToSetup;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            WirelessStateController.WirelessFoundEvent -= WirelessStateController_WirelessFoundEvent;
        }

        /// <summary>
        /// BACK BUTTON CLICK HANDLER
        /// goes to previous page
        /// </summary>
        /// <param name="sender">Event Handler</param>
        /// <param name="e">Routed Event</param>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddNewDevice_GettingStarted, null);
            // Hit testing on the button grid is switched off after the navigation request, so a
            // second click cannot ask for another page load.
            btnGrid.IsHitTestVisible = false;
        }

        /// <summary>
        /// NEXT BUTTON CLICK HANDLER
        /// goes to next page
        /// </summary>
        /// <param name="sender">Event Handler</param>
        /// <param name="e">Routed Event</param>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddNewDevice_PlugInYourSpeaker, _speakerPackage);
            // Hit testing is switched off here for the same reason as on the Back button.
            btnGrid.IsHitTestVisible = false;
        }

        /// <summary>
        /// Tile names have the form code_colour, with '-' stored as "PRODUCTDASH" because a WPF
        /// element Name cannot contain '-'. For example, code "AB-12" and colour "black" give the
        /// name "ABPRODUCTDASH12_black", which splits into "ABPRODUCTDASH12" and "black" and
        /// decodes back to "AB-12". Only the first two parts of the split are read.
        /// </summary>
        private void SelectSpeaker(object sender, MouseButtonEventArgs e)
        {
            btnNext.IsEnabled = true;

            Grid gridSelected = sender as Grid;

            string[] metaData = gridSelected.Name.Split('_');
            if (metaData[0].Contains("PRODUCTDASH"))
            {
                metaData[0] = metaData[0].Replace("PRODUCTDASH", "-");
            }
            string productCode = metaData[0];
            string productColor = metaData[1];

            // Turns the decoded code and colour back into the catalogue package, which Next will
            // forward.
            _speakerPackage = SpeakerInfoManager.Instance.PackageForProductColor(productCode, productColor);

            if (_currentSpeaker != null)
                _currentSpeaker.Visibility = Visibility.Hidden;

            // The first Rectangle child is the background that AddPackage adds before the image.
            // Showing it marks the tile as selected.
            _currentSpeaker = gridSelected.Children.OfType<Rectangle>().FirstOrDefault();
            _currentSpeaker.Visibility = Visibility.Visible;
        }

        private void WirelessStateController_WirelessFoundEvent(object sender, Classes.Controller.WirelessStateController.WirelessFoundEventArgs e)
        {
            if (!e.FoundWireless)
            {
                m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddDeviceSetup_NoWifi, null);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Takes a speaker package and should add the speaker to the scroller panel
        /// </summary>
        /// <param name="pPackage">The speaker package to add to the panel</param>
        private void AddPackage(SpeakerInfoPackage pPackage)
        {
            // speakerDevicesStackPanel is the outer panel for a series, and
            // speakerDevicesStackPanel2 is the horizontal row inside it that receives the new
            // tile.
            StackPanel speakerDevicesStackPanel = null;
            StackPanel speakerDevicesStackPanel2 = null;

            bool found = false;
            // Looks for an existing series panel whose Name equals the sanitised series text. If
            // several match, the last one wins.
            foreach (StackPanel stackPanelFound in speakerStackPanel.Children.OfType<StackPanel>().ToList().Where((StackPanel stackPanelFound) => { return (stackPanelFound.Name == GetSpeakerSeries(pPackage)); }))
            {
                found = true;
                speakerDevicesStackPanel = stackPanelFound;
            }

            // First package of a series: builds a heading, a row named "stack" plus the series,
            // and a 15-unit-high spacer below them.
            if (!found)
            {
                TextBlock speakerDeviceTextBlock = CreateSpeakerTextBlock(pPackage);
                StackPanel newSpeakerDevicesStackPanel = CreateNewSpeakerDevicesStackPanel(pPackage);
                speakerDevicesStackPanel2 = newSpeakerDevicesStackPanel;

                //stackpanel name is sanitised version of series
                StackPanel newStackPanel = new StackPanel { Name = GetSpeakerSeries(pPackage) };

                newStackPanel.Children.Add(speakerDeviceTextBlock);
                newStackPanel.Children.Add(newSpeakerDevicesStackPanel);
                newStackPanel.Children.Add(new WrapPanel() { Height = 15 });

                speakerStackPanel.Children.Add(newStackPanel);

            }
            else
            {
                // Existing series: finds its row and adds a 15-unit-wide spacer before the new
                // tile. Only tiles after the first in a row are preceded by a gap.
                foreach (StackPanel stackPanelFound in speakerDevicesStackPanel.Children.OfType<StackPanel>().ToList().Where((StackPanel stackPanelFound) => { return (stackPanelFound.Name == "stack" + GetSpeakerSeries(pPackage)); }))
                {
                    speakerDevicesStackPanel2 = stackPanelFound;
                    speakerDevicesStackPanel2.Children.Add(new WrapPanel() { Width = 15 });
                }
            }

            Image newSpeakerDeviceImage = CreateSpeakerImage(pPackage);
            Rectangle newSpeakerBackground = CreateBackgroundRectangle();

            // Encodes the product code and colour into the Name that SelectSpeaker later splits on
            // '_'.
            Grid newSpeakerGrid = new Grid() { Name = pPackage.MetadataForKey("ProductCode").Replace("-", "PRODUCTDASH") + "_" + pPackage.MetadataForKey("color") };

            newSpeakerGrid.MouseLeftButtonUp += new MouseButtonEventHandler(SelectSpeaker);

            // The background goes in first, so the image draws over it and SelectSpeaker's
            // first-Rectangle lookup finds it.
            newSpeakerGrid.Children.Add(newSpeakerBackground);
            newSpeakerGrid.Children.Add(newSpeakerDeviceImage);


            speakerDevicesStackPanel2.Children.Add(newSpeakerGrid);
        }
        #region Assist Methods
        /// <summary>
        /// The series metadata is used as a format string with SET_034_02 inserted at {0}. Spaces
        /// and '%' then become '_' so the result can serve as an element Name. For example, "Mini
        /// 2%" becomes "Mini_2_".
        /// </summary>
        private string GetSpeakerSeries(SpeakerInfoPackage pPackage)
        {
            string speakerSeries = string.Format(pPackage.MetadataForKey("series"), MainResource.SET_034_02);

            return speakerSeries.Replace(" ", "_").Replace("%", "_");
        }

        private TextBlock CreateSpeakerTextBlock(SpeakerInfoPackage pPackage)
        {
            TextBlock speakerDeviceTextBlock = new TextBlock();
            speakerDeviceTextBlock.FontSize = 16;
            speakerDeviceTextBlock.FontWeight = FontWeights.Bold;
            speakerDeviceTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
            speakerDeviceTextBlock.TextWrapping = TextWrapping.Wrap;
            speakerDeviceTextBlock.FontFamily = new FontFamily("Arial");

            // The heading shows the formatted series text before sanitising, so spaces and '%'
            // stay visible.
            speakerDeviceTextBlock.Text = string.Format(pPackage.MetadataForKey("series"), MainResource.SET_034_02);

            return speakerDeviceTextBlock;
        }

        private StackPanel CreateNewSpeakerDevicesStackPanel(SpeakerInfoPackage pPackage)
        {
            StackPanel newSpeakerDevicesStackPanel = new StackPanel();
            newSpeakerDevicesStackPanel.Orientation = Orientation.Horizontal;
            newSpeakerDevicesStackPanel.HorizontalAlignment = HorizontalAlignment.Center;
            // This "stack" prefix must match the name searched for in AddPackage when a later
            // package of the same series is added.
            newSpeakerDevicesStackPanel.Name = string.Format("stack{0}", GetSpeakerSeries(pPackage));

            return newSpeakerDevicesStackPanel;
        }

        private Image CreateSpeakerImage(SpeakerInfoPackage pPackage)
        {
            Image newSpeakerDeviceImage = new Image();
            newSpeakerDeviceImage.Height = 50;
            newSpeakerDeviceImage.Width = 50;

            // The package returns an image location for the "what-speaker-" prefix, and
            // ImageSourceConverter turns that string into an ImageSource.
            newSpeakerDeviceImage.Source = (ImageSource)(new ImageSourceConverter()).ConvertFromString(pPackage.GetSpeakerImage("what-speaker-"));

            return newSpeakerDeviceImage;
        }

        private Rectangle CreateBackgroundRectangle()
        {
            Rectangle newSpeakerBackground = new Rectangle();
            newSpeakerBackground.Height = 55;
            newSpeakerBackground.Width = 55;
            newSpeakerBackground.Fill = (Brush)(new BrushConverter()).ConvertFrom("#FF5FCCEC");
            // Starts hidden, and SelectSpeaker makes it visible only for the selected tile.
            newSpeakerBackground.Visibility = System.Windows.Visibility.Hidden;

            return newSpeakerBackground;
        }
        #endregion
        #endregion

        #region Interface Implementation

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_uiService = uiService;

            // One tile per speaker package the catalogue holds.
            foreach (SpeakerInfoPackage package in SpeakerInfoManager.Instance.AvailablePackages())
            {
                AddPackage(package);
            }
        }

        #endregion
    }
}
