/*
 * Turns the LED state the user picked into a help card for the next screen: an image type, header
 * and body text, and whether the card offers two buttons. Setting CurrentLED recomputes the card
 * at once. SetHelpCard picks one of two exact-match switches, depending on whether the LED name
 * contains "ZD2B" in any letter case. The text is formatted from CurrentSpeakerType, and some
 * cases also read Package, so both must be assigned before CurrentLED. Only NextEnabled raises
 * change notification, so a view must read the card properties after CurrentLED is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DdsBase.Portable;
using EvviLio.Common.Enums;

namespace EvviLio.Classes.ViewModel
{
    class vmAddNewDevice_WhatColourIsTheLED : vmBase
    {
        string _currentSpeakerType;
        bool _nextEnabled;
        string _currentLED;
        bool _useTwoButtons;

        public ImageType SelectedImageType { get; private set; }

        public string CurrentHeaderString { get; private set; }

        public string CurrentBodyString { get; private set; }

        /// <summary>
        /// Read only by the Zd2bSolidYellow card, which uses it to build a support address for the
        /// speaker's product code.
        /// </summary>
        readonly IDdsBase _ddsBase;

        /// <summary>
        /// Package, CurrentSpeakerType and CurrentLED all start unset; a caller fills them in
        /// before choosing an LED.
        /// </summary>
        public vmAddNewDevice_WhatColourIsTheLED()
        {
            IDdsProvider provider = new DdsProvider();
            _ddsBase = provider.GetDdsBase();
        }

        /// <summary>
        /// Read only while a card is being built; changing it later does not reformat the header or
        /// body already produced.
        /// </summary>
        public string CurrentSpeakerType
        {
            get { return _currentSpeakerType; }
            set
            {
                _currentSpeakerType = value;
            }
        }

        public bool NextEnabled
        {
            get { return _nextEnabled; }
            set
            {
                _nextEnabled = value;
                NotifyPropertyChanged("NextEnabled");
            }
        }

        /// <summary>
        /// The getter is private, so outside code only writes this. The value must not be null,
        /// because SetHelpCard calls ToUpperInvariant on it.
        /// </summary>
        public string CurrentLED
        {
            private get { return _currentLED; }
            set
            {
                _currentLED = value;
                // The card is rebuilt on every assignment, even when the same LED is chosen again.
                SetHelpCard();
            }
        }

        public bool UseTwoButtons
        {
            get { return _useTwoButtons; }
            set { _useTwoButtons = value; }
        }

        public SpeakerInformationManager.SpeakerInfoPackage Package { get; set; }

        /// <summary>
        /// Determine the speaker type, so we can get the correct help card string (for next screen)
        /// </summary>
        void SetHelpCard()
        {
            // Cleared first so that only the cases that set it to true leave it on; otherwise a
            // two-button card such as SolidPurple would carry over to the next choice.
            UseTwoButtons = false;
            // Only the routing test ignores case. For example, "Zd2bDimGreen" becomes
            // "ZD2BDIMGREEN", which contains "ZD2B" and goes to the ZD2B switch; the switch itself
            // then matches exact, case-sensitive names.
            if (CurrentLED.ToUpperInvariant().Contains("ZD2B"))
            {
                SetZd2bHelpCard();
            }
            else
            {
                SetWmsHelpCard();
            }
        }

        /// <summary>
        /// Sets the help card (and image) for WMS speakers.
        /// </summary>
        void SetWmsHelpCard() {
            // An LED name with no matching case, such as "solidred", changes nothing, so the
            // previous image and strings stay in place.
            switch (CurrentLED)
            {
                // These five states share one reset card that is formatted with the speaker type.
                case "SolidRed":
                case "FlashPurple":
                case "SolidBlue":
                case "SolidGreen":
                case "SolidOrange":
                    SelectedImageType = ImageType.Reset;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_003_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_003_02, CurrentSpeakerType);
                    break;
                // Unlike the other cards, this one uses its resource strings as they are, without
                // the speaker type.
                case "FlashRed":
                    SelectedImageType = ImageType.Email;
                    CurrentHeaderString = Resources.MainResource.SET_008_01;
                    CurrentBodyString = Resources.MainResource.SET_008_03;
                    break;
                case "PulseRed":
                    SelectedImageType = ImageType.None;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_006_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_006_02, CurrentSpeakerType);
                    break;
                case "SolidPurple":
                    SelectedImageType = ImageType.Reset;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_004_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_004_02, CurrentSpeakerType);
                    // The only WMS state whose card offers two buttons.
                    UseTwoButtons = true;
                    break;
                case "SolidDark":
                case "SolidWhite":
                    SelectedImageType = ImageType.Power;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_005_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_005_02, CurrentSpeakerType);
                    break;
                // Package must be set for these two states, since the body also includes the
                // speaker's SSID name from it.
                case "SolidYellow":
                case "FlashYellow":
                    SelectedImageType = ImageType.None;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_038_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_038_02, CurrentSpeakerType, Package.GetSpeakerSSIDName());
                    break;
            }
        }

        /// <summary>
        /// Sets the help card (and image) for ZD2B speakers.
        /// </summary>
        void SetZd2bHelpCard() {
            // As in the WMS switch, an unmatched name leaves the previous card unchanged.
            switch (CurrentLED)
            {
                case "Zd2bPulsingGreen":
                    SelectedImageType = ImageType.None;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_038_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_038_03, CurrentSpeakerType, Package.GetSpeakerSSIDName());
                    break;
                case "Zd2bPulsingRed":
                    SelectedImageType = ImageType.None;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_006_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_006_03, CurrentSpeakerType);
                    break;
                case "Zd2bDimGreen":
                    SelectedImageType = ImageType.Reset;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_004_01,CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_004_03, CurrentSpeakerType);
                    // Three ZD2B states use two buttons: DimGreen, DimOrange and FlashingOrange.
                    UseTwoButtons = true;
                    break;
                case "Zd2bDimOrange":
                    SelectedImageType = ImageType.None;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_046_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_046_02, CurrentSpeakerType);
                    UseTwoButtons = true;
                    break;
                case "Zd2bFlashingOrange":
                    SelectedImageType = ImageType.None;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_047_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_047_02, CurrentSpeakerType);
                    UseTwoButtons = true;
                    break;
                // SolidDark and DimRed build the same power card.
                case "Zd2bSolidDark":
                    SelectedImageType = ImageType.Power;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_005_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_005_03, CurrentSpeakerType);
                    break;
                case "Zd2bDoubleFlashRed":
                    SelectedImageType = ImageType.Reset;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_003_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_003_03, CurrentSpeakerType);
                    break;
                case "Zd2bDimRed":
                    SelectedImageType = ImageType.Power;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_005_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_005_03, CurrentSpeakerType);
                    break;
                case "Zd2bSolidWhite":
                    SelectedImageType = ImageType.None;
                    CurrentHeaderString = String.Format(Resources.MainResource.SET_049_01, CurrentSpeakerType);
                    CurrentBodyString = String.Format(Resources.MainResource.SET_049_02, CurrentSpeakerType);
                    break;
                case "Zd2bSolidYellow":
                    SelectedImageType = ImageType.None;
                    CurrentHeaderString = String.Format(Resources.MainResource.FMW_024_01, CurrentSpeakerType);
                    // The body gets the package's marketing name and a support address built by
                    // _ddsBase with a "model" entry set to the package's ProductCode metadata.
                    CurrentBodyString = String.Format(Resources.MainResource.FMW_024_02, Package.MetadataForKey("marketing_name"), _ddsBase.GetSupportUrl("support", new Dictionary<string, string> {{"model", Package.MetadataForKey("ProductCode")}}));
                    break;
            }
        }
    }
}
