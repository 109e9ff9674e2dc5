/*
 * Collects machine details and adds each one as a key/value extra to a NetSparkle updater profile,
 * then notifies listeners through FinishedGettingDetails. GetAllProfilingExtras runs every step in
 * a fixed order on the caller's thread. The touch and DPI checks are the exception: they are
 * marshalled onto the BWSetup window's dispatcher with a blocking Invoke. The .NET install check
 * keeps its answer in a per-user registry value, so the file-based check runs only while that
 * value is absent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using EvviLio.Classes.Controller;
using Microsoft.Win32;
using AppLimit.NetSparkle;
using NetSparkle = AppLimit.NetSparkle.Sparkle;

namespace EvviLio.Common
{
   class ExtraProfilingDetails
   {
      /// <summary>
      /// Name of the registry value and also the profile key under which the .NET result is
      /// reported.
      /// </summary>
      private const string RegistryInstalledDotNet = "InstalledDotNet";

      private const string RegistryLocation = "Software\\Ixtemex & Norbetix\\Ixtemex & Norbetix Control\\AutoUpdate";

      /// <summary>
      /// Log file looked for in the temp folder; a recent write time on it is taken as a sign that
      /// .NET was just installed.
      /// </summary>
      private const string DotNetFileName = "dd_dotNetFx40_Client_x86_x64_decompression_log.txt";

      private readonly NetSparkle _netSparkle;

      /// <summary>
      /// Plain delegate field raised once all extras have been added, with this object as sender
      /// and null event args.
      /// </summary>
      public EventHandler FinishedGettingDetails;

      /// <summary>
      /// Every extra is written to this updater instance, which the class keeps for its whole
      /// lifetime.
      /// </summary>
      public ExtraProfilingDetails(NetSparkle sparkle)
      {
         _netSparkle = sparkle;
      }

      /// <summary>
      /// Adds every profile extra below to the updater's profile in turn, then raises
      /// FinishedGettingDetails. HasTouchInput and GetDpi run on the window's dispatcher.
      /// </summary>
      public void GetAllProfilingExtras()
      {
         UsesWlan();
         GetNicInformation();
         DidInstallDotNet();
         IsRunningAsAdmin();
         HasTouchInput();
         GetDpi();
         GetNetworkDiscoveryStatus();

         // The field is null when nothing has subscribed, so it is checked before the call.
         if(FinishedGettingDetails != null)
         {
            FinishedGettingDetails(this, null);
         }
      }

      private void UsesWlan()
      {
         _netSparkle.AddExtraInfoToProfile("usesWLAN", "FALSE");
      }

      private void GetNicInformation()
      {
         // Any exception from enumerating or reading interfaces is swallowed, so the remaining
         // extras are still gathered.
         try
         {
            NetworkInterface[] arrNics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface currentNic in arrNics)
            {
               // Only interfaces that are up, are not loopback or tunnel, and whose description
               // lacks the case-sensitive text "Virtual" are reported. Each match adds NICType and
               // NICDescription again under the same keys.
               if( currentNic.OperationalStatus        == OperationalStatus.Up     &&
                   currentNic.NetworkInterfaceType     != NetworkInterfaceType.Loopback &&
                   currentNic.NetworkInterfaceType     != NetworkInterfaceType.Tunnel &&
                   currentNic.Description.Contains("Virtual") == false)
               {
                  _netSparkle.AddExtraInfoToProfile("NICType",        currentNic.NetworkInterfaceType.ToString());
                  _netSparkle.AddExtraInfoToProfile("NICDescription", currentNic.Description);
               }
            }
         }
         catch
         {
         }
      }

      private void DidInstallDotNet()
      {
         //Calculate only if haven't already written to the registry.
         if(!RegistryValueExists())
         {
            bool didInstall = false;

            if(File.Exists( String.Format(CultureInfo.InvariantCulture, "{0}\\{1}", Path.GetTempPath(), DotNetFileName)))
            {
               FileInfo     dotNetLog       = new FileInfo(String.Format(CultureInfo.InvariantCulture, "{0}\\{1}", Path.GetTempPath(), DotNetFileName));
               TimeSpan     lastEditedHours = DateTime.Now - dotNetLog.LastWriteTime;

               // Example: a log written 40 minutes ago gives TotalHours of about 0.67, which is
               // within the one-hour window, so didInstall is true. A log two hours old leaves it
               // false.
               if(lastEditedHours.TotalHours <= 1)
               {
                  didInstall = true;
               }
            }
            // The result is stored even when false, so later runs skip the file check and reuse
            // this answer.
            WriteRegistryValue(didInstall);
         }
         // The value is read back from the registry instead of using didInstall, so the reported
         // value is the persisted one on every run.
         _netSparkle.AddExtraInfoToProfile(RegistryInstalledDotNet, GetRegistryValue().ToString());
      }

      private static bool RegistryValueExists()
      {
         RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(RegistryLocation);
         bool        exists      = false;

         if(registryKey != null)
         {
            // The stored value is read as a string, and any non-null value counts as already
            // recorded.
            if((string)registryKey.GetValue(RegistryInstalledDotNet) != null)
            {
               exists = true;
            }

            registryKey.Close();
         }
         return exists;
      }

      private static bool GetRegistryValue()
      {
         bool        didInstall      = false;
         RegistryKey installedDotNet = Registry.CurrentUser.OpenSubKey(RegistryLocation);

         if(installedDotNet != null)
         {
            // A missing value defaults to "False". Only the exact string "True", as produced by
            // bool.ToString when writing, yields true.
            string installedDotNetValue = (string)installedDotNet.GetValue(RegistryInstalledDotNet, "False");
            if(installedDotNetValue != null && installedDotNetValue == "True")
            {
               didInstall = true;
            }
            installedDotNet.Close();
         }
         return didInstall;
      }

      private static void WriteRegistryValue(bool writeValue)
      {
         // CreateSubKey opens the key if it exists or creates it, so writing works on a first run.
         RegistryKey installedDotNet = Registry.CurrentUser.CreateSubKey(RegistryLocation);
         installedDotNet.SetValue(RegistryInstalledDotNet, writeValue.ToString());
         installedDotNet.Close();
      }

      private void IsRunningAsAdmin()
      {
         _netSparkle.AddExtraInfoToProfile("UsingAdmin", NativeMethods.IsUserAnAdmin() ? "TRUE" : "FALSE");
      }

      private void HasTouchInput()
      {
         bool foundTouch = false;
         // Invoke blocks until the delegate has run on the window's thread, so the profile entry
         // is added before this method returns.
         App.Instance.BWSetup.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
         {
            if (Tablet.TabletDevices.Cast<TabletDevice>().Any(tabletDevice => tabletDevice.Type == TabletDeviceType.Touch))
            {
               foundTouch = true;
            }
            _netSparkle.AddExtraInfoToProfile("HasTouchInput", foundTouch ? "TRUE" : "FALSE");
         }));
      }

      private void GetDpi()
      {
         App.Instance.BWSetup.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
         {
            // If the window has no presentation source or no composition target yet, the DPI
            // extras are not added at all.
            PresentationSource source = PresentationSource.FromVisual(App.Instance.BWSetup);
            // ReSharper disable once HeuristicUnreachableCode
            if (source == null)
            {
               return;
            }
            if (source.CompositionTarget == null)
            {
               return;
            }
            // TransformToDevice scales device-independent units to pixels. For example, an M11 of
            // 1.25 gives 96 × 1.25 = 120 DPI horizontally.
            double dpiX = 96.0 * source.CompositionTarget.TransformToDevice.M11;
            double dpiY = 96.0 * source.CompositionTarget.TransformToDevice.M22;
            _netSparkle.AddExtraInfoToProfile("DPIX", dpiX.ToString(CultureInfo.InvariantCulture));
            _netSparkle.AddExtraInfoToProfile("DPIY", dpiY.ToString(CultureInfo.InvariantCulture));
         }));
      }

      private void GetNetworkDiscoveryStatus()
      {
         // The netsh-based UPnP check runs only when OsVersion reports AboveWin8. Otherwise
         // ENABLED is reported without any check.
         if (OsVersion.Instance.AboveWin8)
         {
            _netSparkle.AddExtraInfoToProfile("NetworkDiscovery", NetshController.CheckForUpnpEnabled() ? "ENABLED" : "DISABLED");
         }
         else
         {
            _netSparkle.AddExtraInfoToProfile("NetworkDiscovery", "ENABLED"); //assume for XP
         }

      }

   }
}
