/*
 * Fetches release-notes text from a URL and keeps the flags a view uses for its loading screen and
 * web browser. InitiateTimer hides the loading screen one second after it starts.
 * GetReleaseNotesText adds a background query value and a language header to the request, buffers
 * the whole response, and raises GotReleaseNotes. If the name lookup or the connection fails, it
 * shows an error box and then either retries or reports that no notes were received.
 * DisplayWebBrowser is always recomputed from GotContent and HideWebBrowser, and Dispose releases
 * the timer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using EvviLio.Common.Enums;
using EvviLio.Resources;
using Logger.Core;
using SpeakerInformationManager;
using Timer = System.Timers.Timer;

namespace EvviLio.Classes.ViewModel
{
    /// <summary>
    /// The view model for use with the FirmwareWhatsNew view.
    /// </summary>
    class vmFirmware_WhatsNew : vmBase, IDisposable
    {
        /// <summary>
        /// One-second interval. The Elapsed handler stops the timer after its first tick, and
        /// System.Timers raises Elapsed on a thread-pool thread, not the UI thread.
        /// </summary>
        private Timer loadedTimer = new Timer(1000);
        readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        bool _loadingScreen;
        bool _contentLoaded;
        bool _gotContent;
        bool _hideWebBrowser;
        bool _displayWebBrowser;
        SpeakerInfoPackage _package;

        /// <summary>
        /// HideWebBrowser is assigned after GotContent is still false, so DisplayWebBrowser starts
        /// out false.
        /// </summary>
        internal vmFirmware_WhatsNew(SpeakerInfoPackage speakerPackage)
        {
            _package = speakerPackage;
            ContentLoaded = false;
            LoadingScreen = true;
            HideWebBrowser = false;
        }
        
        #region Properties
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="vmFirmware_WhatsNew"/> shows the loading screen.
        /// </summary>
        /// <value><c>true</c> if loading screen; otherwise, <c>false</c>.</value>
        public bool LoadingScreen
        {
            get { return _loadingScreen; }
            set {
                _loadingScreen = value;
                NotifyPropertyChanged("LoadingScreen");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="vmFirmware_WhatsNew"/> Content has been loaded.
        /// </summary>
        /// <value><c>true</c> if content loaded; otherwise, <c>false</c>.</value>
        public bool ContentLoaded
        {
            get { return _contentLoaded; }
            set {
                _contentLoaded = value;
                NotifyPropertyChanged("ContentLoaded");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="vmFirmware_WhatsNew"/> did get content.
        /// </summary>
        /// <value><c>true</c> if did get content; otherwise, <c>false</c>.</value>
        public bool GotContent
        {
            get { return _gotContent; }
            set {
                _gotContent = value;
                // The value handed to DisplayWebBrowser is ignored; its setter re-derives the flag
                // and raises the notification.
                DisplayWebBrowser = GotContent;
                NotifyPropertyChanged("GotContent");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="vmFirmware_WhatsNew"/> Hides the web browser.
        /// </summary>
        /// <value><c>true</c> if hide web browser; otherwise, <c>false</c>.</value>
        public bool HideWebBrowser
        {
            get { return _hideWebBrowser; }
            set
            {
                _hideWebBrowser = value;
                // Again the assigned value is ignored; this only makes DisplayWebBrowser recompute
                // itself against the new hide flag.
                DisplayWebBrowser = !_hideWebBrowser;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="vmFirmware_WhatsNew"/> should display the web browser.
        /// </summary>
        /// <value><c>true</c> if display web browser; otherwise, <c>false</c>.</value>
        public bool DisplayWebBrowser
        {
            get { return _displayWebBrowser; }
            set
            {
                // Example: GotContent true and HideWebBrowser false gives true; every other
                // combination gives false, whatever value was assigned.
                if (GotContent && !HideWebBrowser)
                {
                    _displayWebBrowser = true;
                }else
                {
                    _displayWebBrowser = false;
                }
                NotifyPropertyChanged("DisplayWebBrowser");
            }
        }
        #endregion

        /// <summary>
        /// Each call subscribes another handler to the same timer before starting it.
        /// </summary>
        internal void InitiateTimer()
        {
            loadedTimer.Elapsed += (sender, e) =>
            {
                LoadingScreen = false;
                loadedTimer.Stop();
            };
            loadedTimer.Start();
        }

        /// <summary>
        /// Carries the downloaded text and whether the run counts as having received notes.
        /// </summary>
        internal class GotReleaseNotesEventArgs : EventArgs
        {
            internal string ReceivedString { get; private set; }
            internal bool DidReceiveNotes { get; private set; }

            internal GotReleaseNotesEventArgs(string receivedString, bool didReceiveNotes)
            {
                ReceivedString = receivedString;
                DidReceiveNotes = didReceiveNotes;
            }
        }

        /// <summary>
        /// A plain delegate field, raised once for each run that does not end in a retry.
        /// </summary>
        internal EventHandler<GotReleaseNotesEventArgs> GotReleaseNotes;

        /// <summary>
        /// The URL arrives as an object and is cast with "as", so a non-string value formats as
        /// empty and fails when the request is created; that failure is caught and logged without
        /// showing a dialog.
        /// </summary>
        internal void GetReleaseNotesText(object url)
        {
            string receivedString;

            WebResponse response = null;
            MemoryStream memoryStream = new MemoryStream();

            var errorButtonResponse = ErrorMessageButtons.None;

            try
            {
                var request = WebRequest.Create(String.Format(CultureInfo.InvariantCulture, "{0}&bg=%23F1F0F0", url as string)); //UI request for the webview
                // Sends the current UI culture's two-letter code, for example "en", so the server
                // can choose the language of the notes.
                request.Headers.Add("Accept-Language", CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

                if (request != null)
                {
                    response = request.GetResponse();
                    if (response != null)
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            // Copies the response in 4096-byte chunks until Read returns 0; the
                            // last zero-length Write adds nothing.
                            byte[] buf = new byte[4096];
                            int count;
                            do
                            {
                                count = stream.Read(buf, 0, buf.Length);
                                memoryStream.Write(buf, 0, count);

                            } while (count > 0);
                        }
                    }
                }
                // Rewinds the buffered bytes so the reader starts at the beginning. If there was
                // no response, the text is empty but GotContent is still set to true.
                memoryStream.Position = 0;
                using (var reader = new StreamReader(memoryStream))
                {
                    receivedString = reader.ReadToEnd();
                    GotContent = true;
                }
                
            }
            catch(Exception exception)
            {
                receivedString = "";
                _log.Error(exception);
                GotContent = false;
                // Only name-resolution and connect failures ask the user what to do. Other errors
                // are only logged, and the method goes on to the success branch with an empty
                // string.
                if (exception is WebException)
                {
                    var status = (exception as WebException).Status;

                    if (status == WebExceptionStatus.NameResolutionFailure
                        || status == WebExceptionStatus.ConnectFailure)
                    {
                        errorButtonResponse = App.Instance.BWSetup.LoadErrorMessageBox(
                            Resources.MainResource.EDT_010_01,
                            Resources.MainResource.FMW_015_01,
                            Resources.MainResource.CTA_004,
                            Resources.MainResource.CTA_025,
                            "");

                    }else
                    {
                        _log.Error("GetReleaseNotesText:: Could not get release notes, but got connection from the server");
                    }

                    
                }

            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                // On the success path the StreamReader has already closed the memory stream;
                // closing it again has no effect.
                if (memoryStream != null)
                {
                    memoryStream.Close();
                }
            }

            // The right button gives up and reports no notes. The middle button calls this method
            // again with the same URL, which can bring up the dialog again. Any other outcome,
            // including no dialog, marks the content as loaded.
            if (errorButtonResponse == ErrorMessageButtons.RightButton)
            {
                ContentLoaded = false;
                if (GotReleaseNotes != null)
                {
                    GotReleaseNotes(this, new GotReleaseNotesEventArgs("", false));
                }
            }
            else if (errorButtonResponse == ErrorMessageButtons.MiddleButton)
            {
                GetReleaseNotesText(url);
            }
            else
            {
                ContentLoaded = true;
                if (GotReleaseNotes != null)
                {
                    // DidReceiveNotes is true here even when a non-connection error left the text
                    // empty; GotContent tells those cases apart.
                    GotReleaseNotes(this, new GotReleaseNotesEventArgs(receivedString, true));
                }
            }
        }
        /// <summary>
        /// Releases only the timer, and only when called from Dispose; the class holds no unmanaged
        /// state.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                loadedTimer.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
