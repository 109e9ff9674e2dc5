/*
 * Shows the step where the user watches the speaker's LED pulse. The constructor reads the name
 * and images from a SpeakerInfoPackage, shows the LED image with a red tint, picks the body text
 * by IsZD2B, and starts a one-shot timer. NextEnabled stays false until that timer fires.
 * ChangeLedColour is called repeatedly: each call picks a tint from the current Pulse value and
 * the model flag, then flips Pulse. Dispose releases the timer.
 */
using System;
using System.Drawing;
using System.Timers;
using System.Windows.Media.Imaging;
using EvviLio.Classes.Controller;
using EvviLio.ClassExtentions;
using EvviLio.Common;
using EvviLio.Resources;

namespace EvviLio.Classes.ViewModel
{
    class vmAddNewDevice_TheDeviceShouldBrieflyPulse : vmBase, IDisposable
    {
        #region Local varriables

        private Boolean _pulse;
        private Boolean _nextEnabled;
        private String _speakerName;
        private Timer waitTimer;

        #endregion

        public SpeakerInformationManager.SpeakerInfoPackage SpeakerPackage { get; private set; }

        public vmAddNewDevice_TheDeviceShouldBrieflyPulse(Object pSpeakerPackage)
        {
            // The argument is cast directly, so any object that is not a SpeakerInfoPackage throws
            // InvalidCastException.
            SpeakerPackage = (SpeakerInformationManager.SpeakerInfoPackage)pSpeakerPackage;
            SpeakerName = SpeakerPackage.MetadataForKey("marketing_name");

            SpeakerImageBG = new BitmapImage(new Uri(SpeakerPackage.GetSpeakerImage("speaker-type-bg-")));
            // The untinted LED image is kept so every later tint in ChangeLedColour starts from it
            // rather than from SpeakerImageLED. The first LED shown uses red 1.0 with alpha 0.85.
            _speakerImageLedOrigin = new BitmapImage(new Uri(SpeakerPackage.GetSpeakerImage("speaker-type-led-")));
            BitmapSource bitmapSourceTemp = ImageExtentions.ToBitmapSource(Helper.TintImage((Bitmap)_speakerImageLedOrigin.ToSystemDrawing(), red: 1.0f, green: 0.0f, blue: 0.0f, alpha: 0.85f));
            
            SpeakerImageLED = bitmapSourceTemp;

            HeaderText = String.Format(MainResource.SET_002_01, SpeakerName);

            BodyText = SpeakerPackage.IsZD2B() ? MainResource.SET_002_03 : MainResource.SET_002_02;

            Pulse = true;
            NextEnabled = false;

            // The one-shot delay before Next is enabled is 1000 ms when
            // ConfigController.DisableLedPulseTimer is set, and 45000 ms otherwise.
            waitTimer = (ConfigController.DisableLedPulseTimer) ? new Timer(1 * 1000) : new Timer(45 * 1000);

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so NextEnabled and its
            // notification are set from that thread.
            waitTimer.Elapsed += (sender, e) =>
            {
                waitTimer.Stop();
                NextEnabled = true;
            };
            // AutoReset is false and set before Start, so Elapsed fires only once.
            waitTimer.AutoReset = false;
            waitTimer.Start();
        }

        public Boolean Pulse
        {
            get { return _pulse; }
            set
            {
                _pulse = value;
                NotifyPropertyChanged("Pulse");
            }
        }

        public Boolean NextEnabled
        {
            get { return _nextEnabled; }
            set
            {
                _nextEnabled = value;
                NotifyPropertyChanged("NextEnabled");
            }
        }

        public String SpeakerName
        {
            get { return _speakerName; }
            set
            {
                _speakerName = value;
                NotifyPropertyChanged("SpeakerName");
            }
        }

        private String _headerText;
        public String HeaderText
        {
            get { return _headerText; }
            set
            {
                _headerText = value;
                NotifyPropertyChanged("HeaderText");
            }
        }

        private String _bodyText;
        public String BodyText
        {
            get { return _bodyText; }
            set
            {
                _bodyText = value;
                NotifyPropertyChanged("BodyText");
            }
        }

        private BitmapSource _speakerImageBg;
        public BitmapSource SpeakerImageBG
        {
            get { return _speakerImageBg; }
            set
            {
                _speakerImageBg = value;
                NotifyPropertyChanged("SpeakerImageBG");
            }
        }

        private BitmapSource _speakerImageLedOrigin;
        private BitmapSource _speakerImageLed;
        public BitmapSource SpeakerImageLED
        {
            get { return _speakerImageLed; }
            set
            {
                _speakerImageLed = value;
                NotifyPropertyChanged("SpeakerImageLED");
            }
        }

        /// <summary>
        /// Example: Pulse starts true, so a first call with isZd2b false tints with red 1.0 and
        /// green 0.74 and sets Pulse to false. The next call uses the red tint from the
        /// constructor. With isZd2b true, the pulsing tint is pure green at alpha 1.0.
        /// </summary>
        public void ChangeLedColour(Boolean isZd2b)
        {
            if (isZd2b)
            {
                if (Pulse)
                {
                    SpeakerImageLED =
                        ImageExtentions.ToBitmapSource(Helper.TintImage((Bitmap)_speakerImageLedOrigin.ToSystemDrawing(), red: 0.0f, green: 1.0f, blue: 0.0f, alpha: 1.0f));
                }
                else
                {
                    SpeakerImageLED =
                        ImageExtentions.ToBitmapSource(Helper.TintImage((Bitmap)_speakerImageLedOrigin.ToSystemDrawing(), red: 1.0f, green: 0.0f, blue: 0.0f, alpha: 0.85f));
                }
            }
            else
            {
                if (Pulse)
                {
                    SpeakerImageLED = ImageExtentions.ToBitmapSource(Helper.TintImage((Bitmap)_speakerImageLedOrigin.ToSystemDrawing(), red: 1.0f, green: 0.74f, blue: 0.0f, alpha: 0.85f));
                }
                else
                {
                    SpeakerImageLED =
                        ImageExtentions.ToBitmapSource(Helper.TintImage((Bitmap)_speakerImageLedOrigin.ToSystemDrawing(), red: 1.0f, green: 0.0f, blue: 0.0f, alpha: 0.85f));
                }
            }
            
            // Flipping Pulse after tinting makes successive calls alternate between the two tints.
            Pulse = !Pulse;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the wait timer created in the constructor.
                waitTimer.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
