/*
 * Drives a WiX managed bootstrapper UI. The constructor hooks engine events. Detection ends in
 * OnDetectPackageComplete, which queues ChoosePlan once WixBa.Run has set GUIIsActive. ChoosePlan
 * shows an Install or Uninstall screen or starts work. The execute methods call Engine.Plan,
 * OnPlanComplete calls Engine.Apply, and OnApplyComplete reports the result and may shut the
 * dispatcher down. If the target program is running during an install, a poll waits for it to exit
 * and a two-second timer then restarts the install. Close-button state reaches the view through
 * the static DisableClose and EnableClose events.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using Examples.Bootstrapper.Resources;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using NativeMethods = Examples.Bootstrapper.NativeMethods;
using Timer = System.Timers.Timer;

namespace Examples.Bootstrapper
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Compared exactly, case included, with Process.ProcessName, which holds the executable
        /// name without its ".exe" extension.
        /// </summary>
        private const string AirplayExeName = "Ixtemex & Norbetix Control";

        /// <summary>
        /// One-shot delay of 2000 ms (AutoReset is false) between seeing the program exit and
        /// re-planning the install; see ClosingTimer_Elapsed.
        /// </summary>
        private readonly Timer _closingTimer;
        delegate void ApplicationRunningEventHandler();
        /// <summary>
        /// Raised once by OnApplicationHasClosed after polling sees the program gone.
        /// MainViewModel_ApplicationHasClosed is subscribed only while that wait runs and removes
        /// itself when called.
        /// </summary>
        private event ApplicationRunningEventHandler ApplicationHasClosedEvent;
        /// <summary>
        /// Named events are shared across processes while any handle is open. _sEvent is opened at
        /// construction and closed after a successful install that is not an upgrade. The install
        /// and uninstall events are created in OnDetectPackageComplete to detect a second running
        /// instance.
        /// </summary>
        private static EventWaitHandle _sEvent;
        private static EventWaitHandle _uninstallEvent;
        private static EventWaitHandle _installEvent;
        /// <summary>
        /// Raised by SetCloseButtonState. MainView subscribes for the life of its window. Because
        /// the field is static, a handler stays attached until it is removed.
        /// </summary>
        internal static EventHandler DisableClose;
        internal static EventHandler EnableClose;

        public MainViewModel(BootstrapperApplication bootstrapper)
        {
            // Command-line flags are read first; the display-mode check below can only add Silent
            // and Install, never clear them.
            Option = new Option(bootstrapper.Command.GetCommandLineArgs());
            // The engine keeps /quiet, /q, /silent, /s and /passive to itself and reports a quiet
            // or embedded run as its display mode: that run is silent, and so an install.
            if (bootstrapper.Command.Display == Display.None || bootstrapper.Command.Display == Display.Embedded)
            {
                Option.Silent = Option.Install = true;
            }

            if (Option.Silent)
            {
                // Hidden keeps WixBa.Run from showing the window. A failed apply sets Visible
                // again, and the window follows it.
                Silent = Visibility.Hidden;
            }

            _closingTimer = new Timer(2000) { AutoReset = false };

            IsThinking = false;
            HideMainWindow = false;
            InstallButtonEnabled = true;
            UninstallButtonEnabled = true;
            CloseEnabled = true;
            // Set before MainViewModel_PropertyChanged is hooked, so this false cannot start a
            // deferred plan; only the later true from WixBa.Run does.
            GUIIsActive = false;

            Bootstrapper = bootstrapper;
            Bootstrapper.ApplyComplete += OnApplyComplete;
            Bootstrapper.DetectPackageComplete += OnDetectPackageComplete;
            Bootstrapper.PlanComplete += OnPlanComplete;
            Bootstrapper.DetectRelatedBundle += OnDetectRelatedBundleComplete;

            /* Events to track download/install progress */
            Bootstrapper.CacheAcquireProgress += Bootstrapper_CacheAcquireProgress;
            Bootstrapper.ExecuteProgress += Bootstrapper_ExecuteProgress;
            Bootstrapper.ResolveSource += Bootstrapper_OnResolveSource;

            // Listens to this model's own changes so a ChoosePlan launch deferred until the GUI is
            // up can run when GUIIsActive is set.
            PropertyChanged += MainViewModel_PropertyChanged;
            bool tmpResult;

            // Opens or creates the system-wide manual-reset startup event in the unsignalled
            // state; whether it was newly created is not checked.
            _sEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "bwcontrolinstaller#startup",
                                         out tmpResult);
        }

        /// <summary>
        /// Holds the ChoosePlan launch that OnDetectPackageComplete defers when detection ends
        /// before GUIIsActive is set. MainViewModel_PropertyChanged runs it.
        /// </summary>
        private Action _guiIsActiveAction;

        #region Detection variables

        /// <summary>
        /// Last related-bundle operation seen during detection, for the four cases
        /// OnDetectRelatedBundleComplete copies.
        /// </summary>
        private RelatedOperation DetectedScenario { get; set; }
        private Option Option { get; set; }
        /// <summary>
        /// Detected state of the package watched in OnDetectPackageComplete. ChoosePlan offers
        /// Install unless the state is Present.
        /// </summary>
        private PackageState AirPlayState { get; set; }
        #endregion

        #region Properties

        public BootstrapperApplication Bootstrapper { get; private set; }

        private Visibility _silent;
        /// <summary>
        /// Window visibility. Hidden marks a silent run, and OnApplyComplete exits automatically
        /// after success while it is Hidden.
        /// </summary>
        public Visibility Silent
        {
            get { return _silent; }
            set
            {
                _silent = value;
                RaisePropertyChanged("Silent");
            }
        }

        private bool _hideMainWindow;
        public bool HideMainWindow
        {
            get { return _hideMainWindow; }
            set
            {
                _hideMainWindow = value;
                RaisePropertyChanged("HideMainWindow");
            }
        }

        private string _mainBodyText;
        public string MainBodyText
        {
            get { return _mainBodyText; }
            set
            {
                _mainBodyText = value;
                RaisePropertyChanged("MainBodyText");
            }
        }

        private int _statusCode;
        /// <summary>
        /// Apply status from the engine: 0 is success, and any other value is shown in hex by
        /// ApplyFailMessage.
        /// </summary>
        public int StatusCode
        {
            get { return _statusCode; }
            set
            {
                _statusCode = value;
                RaisePropertyChanged("StatusCode");
            }
        }

        private bool _guiIsActive;
        public bool GUIIsActive
        {
            get { return _guiIsActive; }
            set
            {
                _guiIsActive = value;
                RaisePropertyChanged("GUIIsActive");
            }
        }

        private int _progressValue;
        public int ProgressValue
        {
            get { return _progressValue; }
            set
            {
                _progressValue = value;
                RaisePropertyChanged("ProgressValue");
            }
        }

        private string _progressLabelString;
        public string ProgressLabelString
        {
            get { return _progressLabelString; }
            set
            {
                // Raises PropertyChanged only on a real change, because the execute-progress
                // handler sets the same label on every tick.
                if (_progressLabelString != value)
                {
                    _progressLabelString = value;
                    RaisePropertyChanged("ProgressLabelString");
                }
            }
        }

        private bool _programState;
        /// <summary>
        /// True for an install run and false for an uninstall; the progress and apply-complete
        /// handlers read it. The setter raises no PropertyChanged, and the execute methods write
        /// the field directly.
        /// </summary>
        public bool ProgramState
        {
            get { return _programState; }
            set { _programState = value; }
        }

        private bool _currentlyUpdating;
        /// <summary>
        /// Set when the install runs automatically, either from the Install option or after waiting
        /// for the program to close. It switches the body and progress texts to the update wording.
        /// </summary>
        public bool CurrentlyUpdating
        {
            get { return _currentlyUpdating; }
            set
            {
                _currentlyUpdating = value;
                RaisePropertyChanged("CurrentlyUpdating");
            }
        }

        private bool _exeRunning;
        public bool ExeRunning
        {
            get { return _exeRunning; }
            set
            {
                _exeRunning = value;
                RaisePropertyChanged("ExeRunning");
            }
        }

        private bool _isThinking;
        public bool IsThinking
        {
            get { return _isThinking; }
            set
            {
                _isThinking = value;
                RaisePropertyChanged("IsThinking");
            }
        }

        private bool _installButtonEnabled;
        public bool InstallButtonEnabled
        {
            get { return _installButtonEnabled; }
            set
            {
                _installButtonEnabled = value;
                RaisePropertyChanged("InstallButtonEnabled");
            }
        }

        private bool _installButtonVisibility;
        public bool InstallButtonVisibility
        {
            get { return _installButtonVisibility; }
            set
            {
                _installButtonVisibility = value;
                RaisePropertyChanged("InstallButtonVisibility");
            }
        }

        private bool _uninstallButtonEnabled;
        public bool UninstallButtonEnabled
        {
            get { return _uninstallButtonEnabled; }
            set
            {
                _uninstallButtonEnabled = value;
                RaisePropertyChanged("UninstallButtonEnabled");
            }
        }

        private bool _uninstallButtonVisibility;
        public bool UninstallButtonVisibility
        {
            get { return _uninstallButtonVisibility; }
            set
            {
                _uninstallButtonVisibility = value;
                RaisePropertyChanged("UninstallButtonVisibility");
            }
        }

        private bool _closeEnabled;
        public bool CloseEnabled
        {
            get { return _closeEnabled; }
            set
            {
                _closeEnabled = value;
                RaisePropertyChanged("CloseEnabled");
            }
        }

        #endregion

        #region Execute Methods

        #region Install

        /// <summary>
        /// Starts an install from the button or from ChoosePlan. If the program is running, it
        /// shows a message, re-enables Close and hands the wait to a thread-pool poll. Otherwise it
        /// greys out Close, clears the old catalogue cache and asks the engine to plan an install,
        /// which continues in OnPlanComplete.
        /// </summary>
        private void InstallExecute()
        {
            // An automatic update greys out the close item at once, before the running-program
            // check.
            if (CurrentlyUpdating)
            {
                SetCloseButtonState(false);
            }
            IsThinking = true;
            InstallButtonEnabled = false;
            InstallButtonVisibility = false;
            _programState = true;
            CloseEnabled = false;
            // In update mode, keeps the body text ChoosePlan has already set.
            if (!CurrentlyUpdating)
            {
                MainBodyText = MainResource.PCI_002_01;
            }
            ProgressLabelString = MainResource.PCI_002_02;
            ExeRunning = IsExeRunning();

            if (ExeRunning)
            {
                MainBodyText = MainResource.PCI_013_01;
                IsThinking = false;
                CloseEnabled = true;

                // Subscribed before the poll is queued, so the poll never raises the event with no
                // listener.
                ApplicationHasClosedEvent += MainViewModel_ApplicationHasClosed;
                ThreadPool.QueueUserWorkItem(OnApplicationHasClosed);
            }
            else
            {
                SetCloseButtonState(false);
                ClearOldCache();
                Bootstrapper.Engine.Plan(LaunchAction.Install);
            }
        }

        private void ClearOldCache()
        {
            // The program's catalogue cache (SpeakerInfoManager.CacheBase); the folder uninstall
            // deletes under LocalApplicationData is a different one.
            var appData = string.Format(@"{0}\Ixtemex & Norbetix", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            var cacheFolder = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", appData, "si_cache");
            try
            {
                // A missing folder throws DirectoryNotFoundException. That error lands in the
                // catch like any other failure and is only logged, so the install goes on.
                Directory.Delete(cacheFolder, true);
            }
            catch (Exception)
            {
                Bootstrapper.Engine.Log(LogLevel.Error, "Error clearing cache");
            }
        }

        #endregion

        #region Uninstall

        /// <summary>
        /// Removal counterpart of InstallExecute. A running program only produces a message; no
        /// wait is started, so Uninstall has to be pressed again.
        /// </summary>
        private void UninstallExecute()
        {
            IsThinking = true;
            MainBodyText = MainResource.PCI_006_01;
            UninstallButtonEnabled = false;
            UninstallButtonVisibility = false;
            _programState = false;
            CloseEnabled = false;
            ExeRunning = IsExeRunning();

            if (ExeRunning)
            {
                MainBodyText = MainResource.PCI_011_01;
                IsThinking = false;
                CloseEnabled = true;
            }
            else
            {
                SetCloseButtonState(false);

                try
                {
                    // Deletes the per-user data folder under LocalApplicationData before planning.
                    // Any failure, including a missing folder, is ignored so the uninstall still
                    // runs.
                    Directory.Delete(string.Format(@"{0}\Bowers_&_Norbetix", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), true);
                }
                catch
                {
                }

                ProgressLabelString = MainResource.PCI_002_02;
                Bootstrapper.Engine.Plan(LaunchAction.Uninstall);
            }
        }

        #endregion

        #region Exit
        /// <summary>
        /// Drops any pending close-wait handler and shuts down the bootstrapper dispatcher.
        /// Dispatcher.Run in WixBa.Run then returns, and Engine.Quit(0) follows.
        /// </summary>
        private void ExitExecute()
        {
            ApplicationHasClosedEvent -= MainViewModel_ApplicationHasClosed;
            WixBa.BootstrapperDispatcher.InvokeShutdown();
        }
        #endregion

        #region Installer Switch
        /// <summary>
        /// Shows the choice screen: true offers Install and false offers Uninstall. Only one pair
        /// of button flags is set; the other pair keeps its current values.
        /// </summary>
        private void InstallSwitch(bool installState)
        {
            if (installState)
            {
                /* Install state */
                MainBodyText = MainResource.PCI_001_01;
                InstallButtonEnabled = true;
                InstallButtonVisibility = true;
            }
            else
            {
                /* Uninstall state */
                MainBodyText = MainResource.PCI_005_01;
                UninstallButtonEnabled = true;
                UninstallButtonVisibility = true;
            }

        }
        #endregion

        #region OS checker

        /// <summary>
        /// Accepts only the Win32NT platform with a version above 6.0. Versions 6.1 and 10.0 pass;
        /// 6.0 and 5.1 fail. The version is logged first so a refusal can be traced.
        /// </summary>
        private bool CheckOS()
        {
            bool proceed = false;
            var os = Environment.OSVersion;
            var vs = os.Version;
            Bootstrapper.Engine.Log(LogLevel.Standard, string.Format("Os {0} :: {1} :: {2}", os.Platform, vs, os.ServicePack));

            if (os.Platform == PlatformID.Win32NT)
            {
                if (vs.Major == 6)
                {
                    if (vs.Minor != 0)
                    {
                        proceed = true;
                    }
                }
                else if (vs.Major > 6)
                {
                    proceed = true;
                }
            }
            return proceed;
        }
        #endregion

        #region Fail status message
        /// <summary>
        /// Formats StatusCode as uppercase hex inside the failure text. A status of 1603 gives
        /// "0x643". A negative status prints its two's-complement bits, so -1 gives "0xFFFFFFFF".
        /// </summary>
        private string ApplyFailMessage
        {
            get
            {
                var hex = string.Format(CultureInfo.CurrentCulture, "0x{0:X}", StatusCode);
                return string.Format(CultureInfo.CurrentCulture, MainResource.PCI_012_01, hex);
            }
        }
        #endregion
        #endregion

        #region Choose plan

        /// <summary>
        /// Runs on a thread-pool thread after detection and picks the next step. An uninstall
        /// request (option or engine action) that comes from an upgrade runs silently at once; any
        /// other uninstall request shows the Uninstall screen unless the program is running. An
        /// Install option starts the install immediately in update mode. With neither, the detected
        /// package state chooses between the Install and Uninstall screens.
        /// </summary>
        private void ChoosePlan(object obj)
        {
            if (Option.Uninstall || Bootstrapper.Command.Action == LaunchAction.Uninstall)
            {
                if (Bootstrapper.Command.Relation == RelationType.Upgrade)
                {
                    Silent = Visibility.Hidden;
                    UninstallExecute();
                    return;
                }

                ExeRunning = IsExeRunning();

                if (ExeRunning)
                {
                    MainBodyText = MainResource.PCI_011_01;
                    CloseEnabled = true;
                }
                else
                {
                    InstallSwitch(false);
                }
            }
            else if (Option.Install)
            {
                MainBodyText = MainResource.PCI_010_01;
                CurrentlyUpdating = true;
                InstallExecute();
            }
            else
            {
                ExeRunning = IsExeRunning();

                if (ExeRunning)
                {
                    MainBodyText = MainResource.PCI_011_01;
                    CloseEnabled = true;
                }
                else
                {
                    InstallSwitch(AirPlayState != PackageState.Present);
                }
            }
        }
        #endregion
        #region Utils

        /// <summary>
        /// The program counts as running only when a matching process has a non-zero main window
        /// handle. No match, a match without a main window, or a failed enumeration all read as not
        /// running.
        /// </summary>
        private static bool IsExeRunning()
        {
            var p = FindProcess(AirplayExeName);
            return p.Handle != IntPtr.Zero;
        }

        /// <summary>
        /// Returns a wrapper around the main window handle of the first process whose name matches,
        /// or a zero handle. Exceptions from listing or reading processes are swallowed.
        /// </summary>
        private static Win32Window FindProcess(string name)
        {
            Win32Window window = new Win32Window(IntPtr.Zero);

            try
            {
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    if (process.ProcessName == name)
                    {
                        window = new Win32Window(process.MainWindowHandle);
                        break;
                    }
                }
            }
            catch
            {
            }
            return window;
        }

        /// <summary>
        /// false greys out the window's close item and true restores it, by raising the matching
        /// static event. With no subscriber yet, for example before MainView is built, it only
        /// logs.
        /// </summary>
        private void SetCloseButtonState(bool state)
        {
            if (!state)
            {
                if (DisableClose != null)
                {
                    DisableClose(this, null);
                }
                else
                {
                    Bootstrapper.Engine.Log(LogLevel.Standard, "DisableClose is not subscribed to");
                }
            }
            else
            {
                if (EnableClose != null)
                {
                    EnableClose(this, null);
                }
                else
                {
                    Bootstrapper.Engine.Log(LogLevel.Standard, "EnableClose is not subscribed to");
                }
            }
        }
        #endregion

        #region Install Command

        private RelayCommand _installCommand;
        public RelayCommand InstallCommand
        {
            get
            {
                // Created on first read and cached, so every binding gets the same command
                // instance; the other two commands work the same way.
                return _installCommand
                    ?? (_installCommand = new RelayCommand(InstallExecute));
            }
        }
        #endregion
        #region Uninstall Command
        private RelayCommand _uninstallCommand;
        public RelayCommand UninstallCommand
        {
            get
            {
                return _uninstallCommand
                    ?? (_uninstallCommand = new RelayCommand(UninstallExecute));
            }
        }
        #endregion
        #region Exit Command
        private RelayCommand _exitCommand;
        public RelayCommand ExitCommand
        {
            get
            {
                return _exitCommand
                    ?? (_exitCommand = new RelayCommand(ExitExecute));
            }
        }

        #endregion

        #region Bootstrapper event handlers

        private void Bootstrapper_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            // Execute-phase progress. The label picks install, update or uninstall wording from
            // ProgramState and CurrentlyUpdating.
            ProgressValue = e.ProgressPercentage;
            if (ProgramState)
            {
                ProgressLabelString = (!CurrentlyUpdating)
                    ? MainResource.PCI_003_01
                    : MainResource.PCI_010_02;
            }
            else
            {
                ProgressLabelString = MainResource.PCI_007_01;
            }
        }

        private void Bootstrapper_CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            // Download and cache progress feeds the same ProgressValue as the execute phase.
            ProgressValue = e.OverallPercentage;
        }

        /// <summary>
        /// Final step of every planned run. It restores Close, hides both buttons and shows the
        /// result. On status 0, a silent run or an Install-option run exits straight away. On any
        /// other status, the hex message is shown and the window is made visible, even in a silent
        /// run.
        /// </summary>
        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            StatusCode = e.Status;
            IsThinking = false;
            CloseEnabled = true;
            UninstallButtonVisibility = false;
            InstallButtonVisibility = false;
            SetCloseButtonState(true);

            if (StatusCode == 0)
            {
                if (ProgramState)
                {
                    /* install requested, show install successful */
                    if (Bootstrapper.Command.Relation != RelationType.Upgrade)
                    {
                        MainBodyText = MainResource.PCI_004_01;
                        _sEvent.Close();
                    }
                }
                else
                {
                    /* uninstall requested, show uninstall successful */
                    MainBodyText = MainResource.PCI_008_01;
                }

                if (Silent == Visibility.Hidden || Option.Install)
                {
                    ExitExecute();
                }
            }
            else
            {
                MainBodyText = ApplyFailMessage;
                Silent = Visibility.Visible;
            }
        }

        /// <summary>
        /// Called once for each package in the bundle, but only the package id checked below leads
        /// to a plan.
        /// </summary>
        private void OnDetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            // An uninstall started by an upgrade is marked silent before the OS check, so it stays
            // hidden even when the OS is refused.
            if (Option.Uninstall || Bootstrapper.Command.Action == LaunchAction.Uninstall)
            {
                if (Bootstrapper.Command.Relation == RelationType.Upgrade)
                {
                    Silent = Visibility.Hidden;
                }
            }
            // On a refused OS only the message is set and ChoosePlan is never queued, so no action
            // starts.
            if (CheckOS() == false)
            {
                MainBodyText = MainResource.PCI_009_01;
            }
            else
            {
                if (e.PackageId == "AirPlay")
                {
                    if (Bootstrapper.Command.Action == LaunchAction.Install)
                    {
                        bool tmpResult;
                        _installEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "fabrikamcontrolinstaller#install", out tmpResult);
                        // tmpResult is false when the named event already existed, meaning another
                        // installer process holds it. This process then ends at once with exit
                        // code 0.
                        if (!tmpResult)
                        {
                            /* another instance is running install already */
                            Environment.Exit(0);
                        }                        
                    }
                    else if (Bootstrapper.Command.Action == LaunchAction.Uninstall)
                    {
                        // An uninstall started by an upgrade skips the single-instance guard.
                        if (Bootstrapper.Command.Relation != RelationType.Upgrade)
                        {
                            bool tmpResult;
                            _uninstallEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "fabrikamcontrolinstaller#uninstall", out tmpResult);
                            if (!tmpResult)
                            {
                                Environment.Exit(0);
                            }
                        }
                    }

                    AirPlayState = e.State;

                    // If WixBa has not yet set GUIIsActive, the launch is stored and
                    // MainViewModel_PropertyChanged starts it later; otherwise it is queued now.
                    // Either way, ChoosePlan runs off the calling thread.
                    if (!GUIIsActive)
                    {
                        _guiIsActiveAction = () =>
                        {
                            /* Process in non-gui thread */
                            ThreadPool.QueueUserWorkItem(ChoosePlan, this);
                        };
                    }
                    else
                    {                        ThreadPool.QueueUserWorkItem(ChoosePlan, this);}
                }
            }
        }

        private void OnDetectRelatedBundleComplete(object sender, DetectRelatedBundleEventArgs e)
        {
            // Copies only these four operations; any other value leaves DetectedScenario
            // unchanged.
            switch (e.Operation)
            {
                case RelatedOperation.Downgrade:
                    DetectedScenario = RelatedOperation.Downgrade;
                    break;
                case RelatedOperation.MajorUpgrade:
                    DetectedScenario = RelatedOperation.MajorUpgrade;
                    break;
                case RelatedOperation.Install:
                    DetectedScenario = RelatedOperation.Install;
                    break;
                case RelatedOperation.Remove:
                    DetectedScenario = RelatedOperation.Remove;
                    break;
            }
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            // A non-negative status applies the plan with no parent window handle; a negative
            // status starts nothing further.
            if (e.Status >= 0)
            {
                Bootstrapper.Engine.Apply(IntPtr.Zero);
            }
        }
        #endregion

        #region Handle Application Closing

        /// <summary>
        /// Thread-pool poll that runs while the program blocks an install. It re-enables Close,
        /// loops on IsExeRunning until it reports false, then raises ApplicationHasClosedEvent if
        /// anyone is subscribed.
        /// </summary>
        private void OnApplicationHasClosed(object sender)
        {
            var state = true;
            SetCloseButtonState(true);
            Bootstrapper.Engine.Log(LogLevel.Standard, "Checking for application closed");
            while (state)
            {
                state = IsExeRunning();
            }
            Bootstrapper.Engine.Log(LogLevel.Standard, "Detected application close");
            if (ApplicationHasClosedEvent != null)
            {
                ApplicationHasClosedEvent();
            }
        }

        private void Bootstrapper_OnResolveSource(object sender, ResolveSourceEventArgs e)
        {
            // When the engine asks where a payload comes from, it downloads the payload if a
            // download source is given and otherwise answers Ok. The chosen answer is logged.
            if (!string.IsNullOrEmpty(e.DownloadSource))
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Download;
            }
            else
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
            }
            Bootstrapper.Engine.Log(LogLevel.Standard,
                                    string.Format(CultureInfo.CurrentCulture, "OnResolveSource: Result - {0}", e.Result));
        }

        private void MainViewModel_ApplicationHasClosed()
        {
            // Runs once per wait: it unsubscribes itself, then starts the two-second timer.
            ApplicationHasClosedEvent -= MainViewModel_ApplicationHasClosed;
            Bootstrapper.Engine.Log(LogLevel.Standard, "Starting application closed timer");
            _closingTimer.Elapsed += ClosingTimer_Elapsed;
            _closingTimer.Start();
        }

        private void ClosingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread. It detaches itself, puts the UI into update mode the way
            // InstallExecute does for a program that is not running, and then plans the install.
            _closingTimer.Elapsed -= ClosingTimer_Elapsed;
            _closingTimer.Stop();
            Bootstrapper.Engine.Log(LogLevel.Standard, "Application closed timer fired, beginning install");
            SetCloseButtonState(false);
            MainBodyText = MainResource.PCI_010_01;
            CurrentlyUpdating = true;
            IsThinking = true;
            InstallButtonEnabled = false;
            InstallButtonVisibility = false;
            _programState = true;
            CloseEnabled = false;
            ProgressLabelString = MainResource.PCI_002_02;
            Bootstrapper.Engine.Plan(LaunchAction.Install);
        }

        private void MainViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "GUIIsActive")
            {
                // Runs the deferred launch on every GUIIsActive change. The action is not cleared
                // afterwards, so setting GUIIsActive again queues ChoosePlan again.
                if (_guiIsActiveAction != null) _guiIsActiveAction();
            }
        }

        #endregion
    }
}
