using System;
using System.Configuration;
using System.Reflection;
using System.Threading;
using System.Windows;
using AppLimit.NetSparkle;
using DdsBase.Portable;
using EvviLio.Classes;
using EvviLio.Common;
using EvviLio.Common.Enums;
using EvviLio.Resources;
using Logger.Core;
using Rallerix.SupportReg;
using SpeakerInformationManager;

namespace EvviLio
{
    /// <summary>
    /// The program's start: a single instance, logging, the DDS settings, the speaker catalogue, the
    /// saved registration, the main window and the app update check.
    /// </summary>
    public partial class App : Application
    {
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public App()
        {
            Instance = this;
        }

        public static App Instance { get; private set; }

        /// <summary>The main window; the views reach the UI service through it.</summary>
        public BWSetup BWSetup { get; private set; }

        /// <summary>
        /// Speaker discovery and the speakers found; made by BWSetup once its window handle exists,
        /// since USB discovery listens on it.
        /// </summary>
        public AppModel Model { get; internal set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Exits at once when the app or its installer is already running.
            Helper.CurrentlyRunning();

            log4net.Config.XmlConfigurator.Configure();

            AssemblyName application = Assembly.GetExecutingAssembly().GetName();
            DdsProvider.Initialize(ConfigurationManager.AppSettings.ToDictionary(), application.Name, application.Version, Environment.OSVersion.Version);

            SpeakerInfoManager.InstanceInit(true, SpeakerInfoManager.CacheBase, "", manager => { }).BeginSynchronizing();

            // The first use loads the saved customer and its devices.
            _log.InfoFormat("OnStartup:: registered customer loaded: {0}", DDS_Registration.Instance.Customer != null);

            BWSetup = new BWSetup();
            MainWindow = BWSetup;
            BWSetup.Show();

            CheckForAppUpdate(application.Version);
        }

        /// <summary>
        /// Gathers the profile details off the UI thread, then asks the appcast (through
        /// AppUpdateServer, so the DDS settings apply) for a newer version of the app.
        /// </summary>
        private void CheckForAppUpdate(Version applicationVersion)
        {
            var sparkle = new Sparkle(new AppUpdateServer().GetHttpWebRequest, applicationVersion);
            sparkle.UpdateDetected += (sender, args) => BWSetup.Dispatcher.BeginInvoke(new Action(() => OfferUpdate(args.LatestVersion)));

            var profilingDetails = new ExtraProfilingDetails(sparkle);
            profilingDetails.FinishedGettingDetails += (sender, args) => sparkle.CheckForUpdate();

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    profilingDetails.GetAllProfilingExtras();
                }
                catch (Exception ex)
                {
                    _log.Error("CheckForAppUpdate:: the update check failed", ex);
                }
            });
        }

        private void OfferUpdate(AppCastItem latestVersion)
        {
            _log.InfoFormat("OfferUpdate:: version {0} is available at {1}", latestVersion.Version, latestVersion.DownloadLink);
            ErrorMessageButtons choice = BWSetup.LoadErrorMessageBox(MainResource.APP_001, latestVersion.Title ?? latestVersion.Version.ToString(), MainResource.CTA_017, MainResource.CTA_011);
            if (choice == ErrorMessageButtons.RightButton)
            {
                Helper.StartBrowser(latestVersion.DownloadLink);
            }
        }
    }
}
