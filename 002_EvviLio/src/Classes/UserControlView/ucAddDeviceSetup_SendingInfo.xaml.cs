/*
 * Waits for the reconfigured speaker to reappear on the network, then stores the result and either
 * shows the congratulations screen or closes. The maxWaitTimer bounds the whole wait and, on
 * expiry, falls back to a carousel lookup. The waitTimer retries any discovery that arrived before
 * waiting was armed. Waiting is armed by the view model's BeginTimer notification or, immediately,
 * by a forced wired setup. Discovery events count only for the same MAC address and only when the
 * speaker no longer compares equal to the stored one. Handlers are removed and both timers
 * disposed on unload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.CodeDom.Compiler;
using System.Windows.Threading;

using Logger.Core;

using RenviNix.Interfaces;

using EvviLio.Interfaces;
using EvviLio.Common.Enums;
using EvviLio.Interfaces.View;
using EvviLio.Dds;
using EvviLio.Classes.ViewModel;
using EvviLio.Classes.Controller;
using EvviLio.Resources;
using EvviLio.ClassExtentions;

namespace EvviLio.Classes.UserControlView
{
    public partial class ucAddDeviceSetup_SendingInfo : UserControl, IDeviceConfigViewItem, IDisposable
    {
        readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        IUIService                              m_uiService;
        ISpeakerDeviceViewItem                  m_pDevice;
        ISpeakerDevice                          foundDevice;

        vmAddDeviceSetup_SendingInfo            viewModel;

        DDSData_DeviceSetup                     deviceSetup;

        /// <summary>
        /// False until BeginTimer fires or wired setup is forced; a discovery seen earlier is kept
        /// in foundDevice and retried by waitTimer.
        /// </summary>
        bool readyToFind;

        System.Timers.Timer waitTimer;
        System.Timers.Timer maxWaitTimer;

        public ucAddDeviceSetup_SendingInfo()
        {
            deviceSetup = new DDSData_DeviceSetup();
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // One-shot 10 s timer that re-runs the discovery handler with the buffered device. If
            // still not ready, the handler buffers it and restarts the timer, so the retry repeats
            // every 10 s until readyToFind is set.
            waitTimer = new System.Timers.Timer(10000) { AutoReset = false };
            waitTimer.Elapsed += ((object timerSender, System.Timers.ElapsedEventArgs timerE) =>
            {
                _log.Info("UserControl_Loaded::waitTimer.Elapsed:: Timer elapsed");
                waitTimer.Stop();
                SpeakerDiscoveryFactory_OnDeviceFound(foundDevice);
            });

            // InitializeView normally creates this timer; the 90 s fallback covers a load without
            // it.
            if (maxWaitTimer == null)
            {
                _log.WarnFormat("Wait timer would have been null");
                maxWaitTimer = new System.Timers.Timer(90000);
            }

            maxWaitTimer.AutoReset = false;
            maxWaitTimer.Elapsed += maxWaitTimer_Elapsed;

            // The discovery factory is app-wide, so this subscription must be removed on unload or
            // it would keep firing into a disposed view.
            App.Instance.Model.SpeakerDiscoveryFactory.OnDeviceFound += SpeakerDiscoveryFactory_OnDeviceFound;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            maxWaitTimer.Elapsed -= maxWaitTimer_Elapsed;
            viewModel.PropertyChanged -= viewModel_PropertyChanged;
            App.Instance.Model.SpeakerDiscoveryFactory.OnDeviceFound -= SpeakerDiscoveryFactory_OnDeviceFound;

            // Disposes both timers, so this instance cannot wait again after being unloaded.
            Dispose();
        }

        private void SpeakerDiscoveryFactory_OnDeviceFound(ISpeakerDevice pDevice)
        {
            // Only the speaker being configured is of interest.
            if (pDevice.MacAddress != m_pDevice.SpeakerDevice.MacAddress)
            {
                return;
            }

            // A speaker that still compares equal to the stored one is ignored, so only a changed
            // record counts as found.
            if (pDevice.CheckForEqualSpeaker(m_pDevice.SpeakerDevice))
            {
                return;
            }

            if (readyToFind)
            {
                _log.Info("SpeakerDiscoveryFactory_OnDeviceFound:: Device is ready to find, and found");
                // Stopping the max timer keeps it from also running its fallback or error path
                // after a successful exit.
                maxWaitTimer.Stop();
                CallExit(pDevice);
            }
            else
            {
                _log.Info("SpeakerDiscoveryFactory_OnDeviceFound:: Device is NOT ready, but has been found");
                foundDevice = pDevice;

                waitTimer.Start();
            }
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, not the UI thread.
        /// </summary>
        private void maxWaitTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            maxWaitTimer.Stop();
            _log.InfoFormat("maxWaitTimer_Elapsed:: {0}", m_pDevice.SpeakerDevice.MacAddress);

            bool checkedForSpeaker          = false;

            // A wireless scan is triggered, then the carousel is queried right away for a LAN
            // speaker with this MAC.
            WirelessStateController.Scan();

            ISpeakerDevice checkingForSpeaker       = null;
                        
            try
            {
                // A failing lookup is logged and treated as the speaker not being found.
                checkingForSpeaker = App.Instance.Model.Carousel.GetLanSpeaker(m_pDevice.SpeakerDevice.MacAddress, false);
            }
            catch (Exception error)
            {
                _log.Error(error);
            }

            if (checkingForSpeaker != null)
            {
                if (!checkingForSpeaker.CheckForEqualSpeaker(m_pDevice.SpeakerDevice))
                {
                    checkedForSpeaker = true;
                }
                else
                {
                    _log.Info("maxWaitTimer_Elapsed:: Equal speaker");
                }
            }
            else
            {
                _log.Info("maxWaitTimer_Elapsed:: checkingForSpeaker is NULL");
            }

            // Success needs a speaker that exists and no longer compares equal to the stored one;
            // anything else gives the error box and closes.
            if (checkedForSpeaker)
            {
                _log.Info("maxWaitTimer_Elapsed:: Found speaker after max wait");
                CallExit(checkingForSpeaker);
            }
            else
            {
                _log.Info("maxWaitTimer_Elapsed:: Did not find speaker");
                m_uiService.LoadErrorMessageBox(MainResource.SET_027_01, MainResource.SET_031_01, MainResource.CTA_012);
                m_uiService.DeviceConfigCloseAction();
            }
        }

        private void viewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the property name is checked, not its value, so any change notification for
            // BeginTimer arms the wait.
            if (e.PropertyName == "BeginTimer")
            {
                readyToFind = true;

                _log.Info("viewModel_PropertyChanged:: Initialising search");
                maxWaitTimer.Start();

                // For a name-only change, known devices are cleared.
                if (viewModel.ChangeNameOnly)
                {
                    _log.Info("viewModel_PropertyChanged:: Clearing known devices");
                    m_uiService.ClearKnownDevices();
                }
            }
        }

        private void CallExit(ISpeakerDevice pDevice)
        {
            _log.Info("CallExit:: Readying Success state");

            // A name-only change closes without storing data or showing the success screen.
            if (viewModel.ChangeNameOnly)
            {
                _log.Info("CallExit:: Name change only");
                m_uiService.DeviceConfigCloseAction();
                return;
            }

            _log.Info("CallExit:: Storing device info data");
            deviceSetup.SendDeviceInfoData(pDevice, viewModel);

            _log.Info("CallExit:: Sending user to the congratulations control");
            // The found speaker's SSID becomes the state data shown on the congratulations screen.
            m_uiService.LoadDeviceConfigViewItem(DeviceConfigViewItem.AddDeviceSetup_Congratulations, pDevice.SSID);
        }

        public void InitializeView(ISpeakerDeviceViewItem selectedDevice, IUIService uiService, object stateData)
        {
            m_pDevice                         = selectedDevice;
            m_uiService                       = uiService;
            // The cast throws if stateData is not a vmAddDeviceSetup_SendingInfo.
            viewModel                         = (vmAddDeviceSetup_SendingInfo)stateData;
            DataContext                       = viewModel;
            viewModel.PropertyChanged         += viewModel_PropertyChanged;

            // ZD2B speakers get 180000 ms (3 minutes), others 90000 ms (90 s).
            if (m_pDevice.SpeakerDevice.IsZD2B())
            {
                maxWaitTimer = new System.Timers.Timer(180000);
            }
            else
            {
                maxWaitTimer = new System.Timers.Timer(90000);
            }

            // A forced wired setup arms the wait at once, without waiting for BeginTimer.
            if (viewModel.ForceWireSetup)
            {
                readyToFind = true;
                _log.Info("InitializeView:: Detected force wired setup");
                maxWaitTimer.Start();
            }
        }

        /// <summary>
        /// With disposing false nothing is released, since only managed timers are held.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                waitTimer.Dispose();
                maxWaitTimer.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
