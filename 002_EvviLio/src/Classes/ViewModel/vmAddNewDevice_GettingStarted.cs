/*
 * Decides whether the getting-started video can be offered. The constructor sets CanView to false
 * and checks the registry for a media player install. Only if one is found does it queue a
 * thread-pool probe of the video URL. The probe publishes its outcome through CanView, so bound
 * views update when the background request finishes, which can be up to about 20 seconds later. If
 * the registry check fails, CanView stays false.
 */
using System;
using System.Net;
using System.Threading;
using Logger.Core;
using Microsoft.Win32;

namespace EvviLio.Classes.ViewModel
{
    public class vmAddNewDevice_GettingStarted : vmBase
    {
        #region Private Members

        private readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set from the constructor's argument before the background check is queued, because the
        /// value is captured when the work item is queued.
        /// </summary>
        public string GettingStartedVideoUrl;
        private object serverUrl;
        private bool _canView;

        #endregion

        #region Constructor

        public vmAddNewDevice_GettingStarted(string videoUrl)
        {
            GettingStartedVideoUrl = videoUrl;
            // Starts false so the video stays unavailable until the background probe reaches it;
            // with no player installed, nothing ever changes it.
            CanView = false;

            // Check that the getting started help video is viewable
            if (CheckForWmpInstalled())
            {
                // This might fail but don't want to hold up UI
                ThreadPool.QueueUserWorkItem(CheckForConnection, GettingStartedVideoUrl);
            }
        }
        #endregion

        #region Public Properties
        public bool CanView
        {
            get
            {
                return _canView;
            }

            set
            {
                _canView = value;
                NotifyPropertyChanged("CanView");
            }
        }
        #endregion

        #region Private Methods

        private bool CheckForWmpInstalled()
        {
            var found = false;
            // The key is a fixed Active Setup component under HKLM; a null result means the key is
            // absent, which is reported as no player.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Active Setup\Installed Components\{22d6f312-b0f6-11d0-94ab-0080c74c7e95}");

            if (rk != null)
            {
                _log.Info("CheckForWMPInstalled:: Found Registry Key");

                try
                {
                    // True only when the IsInstalled value is the integer 1; a missing or
                    // non-integer value makes the cast throw, and the catch turns that into false.
                    found = 1 == (int)rk.GetValue("IsInstalled");
                }
                catch (Exception e)
                {
                    found = false;
                    _log.ErrorFormat("CheckForWMPInstalled:: ex - {0}", e);
                }
                finally
                {
                    // Closes the key whether or not the read succeeded.
                    rk.Close();
                }
            }
            else
            {
                found = false;
                _log.Info("CheckForWMPInstalled:: No Windows Media Player detected");
            }

            return found;
        }

        /// <summary>
        /// Runs on a thread-pool thread with the URL passed as state; a non-string state becomes
        /// null, Create then throws, and the catch gives false.
        /// </summary>
        private void CheckForConnection(object url)
        {
            _log.InfoFormat("CheckForConnection:: Video URL = {0}", url as string);
            bool found;
            HttpWebRequest request = null;
            HttpWebResponse response = null;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(url as string);
                // 20000 ms, so a silent server holds this thread for at most about 20 seconds
                // before the timeout lands in the catch.
                request.Timeout = 20000;
                request.ContentLength = 0;
                // Overwrites the public field with the address as parsed by the request, read
                // before GetResponse, so it is the normalized form of the URL passed in.
                GettingStartedVideoUrl = request.Address.ToString();

                response = (HttpWebResponse)request.GetResponse();
                using (var reader = new System.IO.StreamReader(response.GetResponseStream(),
                    System.Text.Encoding.UTF8))
                {
                    // Only the first line of the body is read; any non-blank text counts as
                    // reachable, while an empty or whitespace first line counts as unreachable
                    // even though the server answered.
                    if (!String.IsNullOrWhiteSpace(reader.ReadLine()))
                    {
                        found = true;
                        _log.Info("CheckForConnection:: Reached video");
                    }
                    else
                    {
                        found = false;
                        _log.Info("CheckForConnection:: Could not reach video, but received a response");
                    }
                }
            }
            catch (Exception e)
            {
                // Malformed URLs, timeouts and HTTP error statuses, which GetResponse raises as
                // WebException, all end here as false.
                _log.ErrorFormat("CheckForConnection:: Unable to reach video, ex - {0}", e);
                found = false;
            }
            finally
            {
                request = null;
                if (response != null)
                {
                    response.Close();
                }
            }
            // Set after the finally block, so success and failure both publish a result and raise
            // the CanView notification.
            CanView = found;
        }

        #endregion
    }
}
