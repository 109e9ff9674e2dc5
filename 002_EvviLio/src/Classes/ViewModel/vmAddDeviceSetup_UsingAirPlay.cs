/*
 * Drives a three-page walkthrough for one speaker device. ISpeakerDevice must be set before
 * InitializeValues is called. InitializeValues decides whether the register button shows, then
 * sets the page to 1. Every page change, whether from InitializeValues, IncreasePage or
 * DecreasePage, goes through the CurrentPage setter into ChangedPage. ChangedPage resets and then
 * sets the pointer flags, the page flags and the texts.
 */
using System;

using EvviLio.Resources;
using RenviNix.Interfaces;
using Rallerix.SupportReg;

namespace EvviLio.Classes.ViewModel
{
    class vmAddDeviceSetup_UsingAirPlay : vmBase
    {
        #region Local Varriables

        private Boolean _showRegisterButton;
        private String _bodyText;
        private String _pageText;
        private String _imageText;
        private int _currentPage;
        private Boolean _showLeftPointer;
        private Boolean _showRightPointer;
        private Boolean _showPage1;
        private Boolean _showPage2;
        private Boolean _showPage3;
        #endregion

        /// <summary>
        /// Public field read for MacAddress and Name in InitializeValues, and for Name by
        /// ChangedPage on pages 1 and 3. While it is null, those paths throw
        /// NullReferenceException.
        /// </summary>
        public ISpeakerDevice ISpeakerDevice;

        public vmAddDeviceSetup_UsingAirPlay() { }

        public Boolean ShowRegisterButton
        {
            get { return _showRegisterButton; }
            set { _showRegisterButton = value; NotifyPropertyChanged("ShowRegisterButton"); }
        }

        public String BodyText
        {
            get { return _bodyText; }
            set { _bodyText = value; NotifyPropertyChanged("BodyText"); }
        }

        public String PageText
        {
            get { return _pageText; }
            set { _pageText = value; NotifyPropertyChanged("PageText"); }
        }

        public String ImageText
        {
            get { return _imageText; }
            set { _imageText = value; NotifyPropertyChanged("ImageText"); }
        }

        /// <summary>
        /// The setter calls ChangedPage before raising its own notification, so all page flags and
        /// texts are already updated when CurrentPage is reported.
        /// </summary>
        private int CurrentPage
        {
            get { return _currentPage; }
            set
            {

                _currentPage = value;
                ChangedPage(value);
                NotifyPropertyChanged("CurrentPage");
            }
        }

        public Boolean ShowLeftPointer
        {
            get { return _showLeftPointer; }
            set { _showLeftPointer = value; NotifyPropertyChanged("ShowLeftPointer"); }
        }

        public Boolean ShowRightPointer
        {
            get { return _showRightPointer; }
            set { _showRightPointer = value; NotifyPropertyChanged("ShowRightPointer"); }
        }

        public Boolean ShowPage1
        {
            get { return _showPage1; }
            set { _showPage1 = value; NotifyPropertyChanged("ShowPage1"); }
        }

        public Boolean ShowPage2
        {
            get { return _showPage2; }
            set { _showPage2 = value; NotifyPropertyChanged("ShowPage2"); }
        }

        public Boolean ShowPage3
        {
            get { return _showPage3; }
            set { _showPage3 = value; NotifyPropertyChanged("ShowPage3"); }
        }

        /// <summary>
        /// No bounds check is made. From page 1 this moves to 0, where ChangedPage shows only the
        /// right pointer, hides all pages and leaves BodyText as it was.
        /// </summary>
        internal void DecreasePage()
        {
            CurrentPage--;
        }

        /// <summary>
        /// Likewise unbounded: page 4 shows only the left pointer and no page.
        /// </summary>
        internal void IncreasePage()
        {
            CurrentPage++;
        }

        internal void InitializeValues()
        {
            // The register button shows only when DDS_Registration reports the device's MAC
            // address as not registered.
            ShowRegisterButton =  !DDS_Registration.Instance.IsDeviceRegistered(ISpeakerDevice.MacAddress);
            CurrentPage = 1;
            ImageText = ISpeakerDevice.Name;
        }

        #region Private Routines

        private void ChangedPage(int newPageNumber)
        {
            // Every flag is cleared first, then the ones for the new page are set, so pages 1 to 3
            // end with exactly one page flag true. A flag that ends true is notified twice, first
            // false and then true.
            ShowLeftPointer = false;
            ShowRightPointer = false;

            ShowPage1 = false;
            ShowPage2 = false;
            ShowPage3 = false;

            PageText = String.Format(MainResource.SET_037_03, newPageNumber);

            // Example: page 1 shows only the right pointer, page 2 shows both, and page 3 shows
            // only the left.
            if (newPageNumber > 1)
            {
                ShowLeftPointer = true;
            }

            if (newPageNumber < 3)
            {
                ShowRightPointer = true;
            }

            switch (newPageNumber)
            {
                case 1:
                    BodyText = String.Format(MainResource.SET_037_02, ISpeakerDevice.Name);
                    ShowPage1 = true;
                    return;
                case 2:
                    BodyText = MainResource.SET_042_01;
                    ShowPage2 = true;
                    return;
                case 3:
                    BodyText = String.Format(MainResource.SET_043_01, ISpeakerDevice.Name);
                    ShowPage3 = true;
                    return;
            }
        }

        #endregion

    }
}
