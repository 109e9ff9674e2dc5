/*
 * Shows a Wi-Fi strength icon. SetStrength picks one of four bitmaps from the control's own
 * resource dictionary according to the strength level and makes the image visible, or hides the
 * image for any other level.
 */
using RenviNix.Interfaces;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace EvviLio.CustomUIControls
{
    /// <summary>
    /// Interaction logic for WiFiSymbol.xaml
    /// </summary>
    public partial class WiFiSymbol : UserControl
    {

        public WiFiSymbol()
        {
            InitializeComponent();
        }

        public void SetStrength(SpeakerWirelessStrengthType strength)
        {
            this.image.Visibility = Visibility.Visible;
            switch (strength)
            {
                case SpeakerWirelessStrengthType.poorWireless:
                    // If a resource key is missing or the resource is not a BitmapImage, the
                    // as-cast yields null and the visible image shows nothing.
                    this.image.Source = this.Resources["wifi_symbol_poor"] as BitmapImage;
                    break;

                case SpeakerWirelessStrengthType.marginalWireless:
                    this.image.Source = this.Resources["wifi_symbol_low"] as BitmapImage;
                    break;

                case SpeakerWirelessStrengthType.goodWireless:
                    this.image.Source = this.Resources["wifi_symbol_medium"] as BitmapImage;
                    break;

                case SpeakerWirelessStrengthType.excellentWireless:
                    this.image.Source = this.Resources["wifi_symbol_full"] as BitmapImage;
                    break;

                // Any other value hides the image without clearing its Source, so the previous
                // bitmap stays assigned but unseen.
                default:
                    this.image.Visibility = Visibility.Hidden;
                    break;
            }
        }
    }
}
