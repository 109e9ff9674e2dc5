/*
 * Extension methods that read a speaker's catalogue data and decide which firmware screen to open.
 * Nearly every lookup starts from InfoPackage. It asks the speaker information manager for a
 * package by MAC, firmware version and serial, and keeps it in a static per-MAC cache once the
 * device details are complete. The metadata and firmware getters read from that package, using the
 * firmware entry that best matches the short firmware version. The Choose… methods combine these
 * checks into an Action that opens a view in App.Instance.BWSetup when it is invoked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RenviNix.Interfaces;
using System.Windows.Media.Imaging;
using System.Globalization;
using Logger.Core;
using System.Reflection;
using EvviLio.Classes.Controller;
using System.Text.RegularExpressions;
using Rallerix.SupportReg;

namespace EvviLio.ClassExtentions {
    static class SpeakerDeviceExtentions {

        /// <summary>
        /// These getters read catalogue metadata through MetadataForKey, so each returns an empty
        /// string while no package is found for the device.
        /// </summary>
        public static string Color(this ISpeakerDevice pDevice) {
            return pDevice.MetadataForKey("color");
        }
        public static string MarketingName(this ISpeakerDevice pDevice) {
            return pDevice.MetadataForKey("marketing_name");
        }
        public static string Model(this ISpeakerDevice pDevice) {
            // Model returns the same value as MarketingName.
            return pDevice.MarketingName();
        }
        public static string ProductCode(this ISpeakerDevice pDevice) {
            return pDevice.MetadataForKey("ProductCode");
        }
        public static string Series(this ISpeakerDevice pDevice) {
            // The series metadata is the format string, and the localized resource fills its
            // placeholder; an empty series gives an empty result.
            return string.Format(pDevice.MetadataForKey("series"), Resources.MainResource.SET_034_02);
        }
        public static BitmapImage Image(this ISpeakerDevice pDevice, string pImageName) {
            BitmapImage returnImage = null; ;

            // Returns null when there is no package, when the package gives no image path for
            // pImageName, or when that path does not exist on disk; the last two cases are logged.
            var package = pDevice.InfoPackage();
            if (package != null) {
                var image = package.GetSpeakerImage(pImageName);
                if (!string.IsNullOrEmpty(image)) {
                    if (System.IO.File.Exists(image)) {
                        returnImage = new BitmapImage(new Uri(image));
                    }
                    else {
                        _log.InfoFormat("Image:: No speaker image for {0} found!", pDevice.ProductCode());
                    }
                } else {
                    _log.InfoFormat("Image:: Speaker image for {0} was NULL or EMPTY", pDevice.ProductCode());
                }
            }
            return returnImage;
        }

        /// <summary>
        /// Per-MAC package cache shared by every device for the life of the process. Only
        /// InfoPackage adds to it and nothing in this class removes entries, so a device keeps its
        /// first cached package.
        /// </summary>
        private static Dictionary<string, SpeakerInformationManager.SpeakerInfoPackage> cache = new Dictionary<string, SpeakerInformationManager.SpeakerInfoPackage>();
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This is used to return the main package - If there is an update avail it will return the newer object
        /// </summary>
        /// <param name="pDevice"></param>
        /// <returns></returns>
        public static SpeakerInformationManager.SpeakerInfoPackage InfoPackage(this ISpeakerDevice pDevice) {
            // Cache lookups use MacAddress alone, so firmware version and serial only matter until
            // the first complete lookup.
            string macAddress = pDevice.MacAddress;
            if ((cache.ContainsKey(macAddress))) {
                // serving from cache ignores UpdateAvailable state of device.
                return cache[macAddress];
            }

            string shortFwVer = pDevice.ShortFirmwareVersion();
            string serial = pDevice.SerialNo;
            SpeakerInformationManager.SpeakerInfoPackage package = SpeakerInformationManager.SpeakerInfoManager.Instance.PackageForMAC(pDevice.MacAddress, shortFwVer, serial);
            // Without firmware version, serial or a package yet, the result is returned but not
            // cached, so a later call can look it up again once details and catalogue are there.
            if (string.IsNullOrEmpty(shortFwVer) || string.IsNullOrEmpty(serial) || package == null) {
                return package;
            }

            // ZD2B check
            if (package.MetadataForKey("ProductCode") == "ZeppelinWireless") {
                // For the product code that IsZD2B checks, the package is cached only when the
                // serial is exactly seven digits. For example, a six-digit serial returns the
                // package uncached, and the next call repeats the lookup.
                if (serial.Length != 7 || !Regex.IsMatch(serial, @"^\d+$", RegexOptions.Compiled)) {
                    return package;
                }
            }
            // Add runs only after ContainsKey was false, and PackageShift is raised once per MAC,
            // on the call that first caches it, so bound views can re-read package data.
            cache.Add(macAddress, package);
            pDevice.RaiseNotifyPropertyChanged("PackageShift");
            return package;
        }

        public static bool NewerFirmwareAvailable(this ISpeakerDevice pDevice) {
            // A null device is reported as having newer firmware.
            if (pDevice == null)
                return true;

            var package = pDevice.InfoPackage();
            var fwVer = pDevice.ShortFirmwareVersion();

            var newerFirmware = false;
            // Newer firmware means the best-matching entry names a firmware string that differs
            // from the device's short version. Only string inequality is tested. The result is
            // false without a package, version, match or firmware key; for example, a device on
            // 1.2 matched to an entry with firmware 1.3 gives true.
            if (package != null && !string.IsNullOrEmpty(fwVer)) {
                var fw = package.BestMatchFirmware(fwVer);
                if (fw != null && fw.ContainsKey("firmware")) {
                    if (fwVer != package.BestMatchFirmware(fwVer)["firmware"]) {
                        newerFirmware = true;
                    } 
                }
            }
            return newerFirmware;
        }

        public static bool IsAvailable(this ISpeakerDevice pDevice) {
             // Asks the manager directly and does not go through the package cache.
             return SpeakerInformationManager.SpeakerInfoManager.Instance.IsInformationAvailable(pDevice.MacAddress, pDevice.SerialNo);
        }

        public static string UpdateType(this ISpeakerDevice pDevice) {
            // A null device is treated as a USB update. Otherwise the value comes from the
            // best-matching firmware entry and is empty when none matches.
            return pDevice == null ? "USB" : pDevice.FirmwareMetadataForKey("update_type");
        }

        /// <summary>
        /// The temporary flag is passed straight to SettingsController, which stores the ignore
        /// state.
        /// </summary>
        public static void SetRegisteredBubbleIgnoredState(this ISpeakerDevice pDevice, bool temporary = false) {
            SettingsController.AddIgnoredRegisterSpeaker(pDevice, temporary);
        }

        public static bool IsRegisteredBubbleIgnored(this ISpeakerDevice pDevice) {
            return SettingsController.IsRegisterIgnored(pDevice);
        }

        public static void SetFirmwareBubbleIgnoredState(this ISpeakerDevice pDevice, bool temporary = false) {
            SettingsController.AddIgnoredFirmwareSpeaker(pDevice, temporary);
        }

        public static bool IsFirmwareBubbleIgnored(this ISpeakerDevice pDevice) {
            return SettingsController.IsFirmwareIgnored(pDevice);
        }

        public static string ShowDeviceName(this ISpeakerDevice pDevice) {
            // The speaker's own name is used only for a set-up device or when the factory-name
            // setting is on, and never over Bluetooth Low Energy. Otherwise a localized template
            // is filled with the marketing name.
            if ((pDevice.IsAlreadySetup || ConfigController.ShowFactoryName) && pDevice.ConnectionType != SpeakerConnectionType.BluetoothLowEnergy) {
                return pDevice.Name;
            }
            //default if there is no Name spoken by the speaker
            return string.Format(CultureInfo.CurrentCulture, Resources.MainResource.CAR_003_02, pDevice.MarketingName());
        }

        public static string DeviceToString(this ISpeakerDevice pDevice) {
            if (pDevice == null) {
                return "SpeakerDeviceExtentions::DeviceToString:: Device Object Is Null";
            }
            // Invariant culture keeps the log text stable. Calling NewerFirmwareAvailable here can
            // trigger a package lookup and first caching.
            return String.Format(CultureInfo.InvariantCulture, "MacAddress={0}, Name={1}, Model={2}, NewerFirmwareAvailable={3}", pDevice.MacAddress, pDevice.Name, pDevice.MarketingName(), pDevice.NewerFirmwareAvailable());
        }

        public static bool IsDeviceRegistered(this ISpeakerDevice pDevice) {
            // Registration is checked by the shortened MAC from SmallMACAddress, and a null device
            // counts as unregistered.
            return pDevice != null && DDS_Registration.Instance.IsDeviceRegisteredSync(pDevice.SmallMACAddress());
        }

        public static void Profile(this ISpeakerDevice pDevice) {
        }

        public static bool MustUpdate(this ISpeakerDevice pDevice) {
            if (pDevice == null) {
                return false;
            }

            var mustUpdate = false;
            // req_version comes from package metadata, so a device with no package is never forced
            // to update.
            var requiredVersion = pDevice.MetadataForKey("req_version");

            if (!string.IsNullOrEmpty(requiredVersion)) {
                // Any Bluetooth connection must update as soon as a required version is set,
                // without comparing versions.
                if (pDevice.ConnectionType == SpeakerConnectionType.Bluetooth) {
                    return true;
                }
                var shortFwVer = pDevice.ShortFirmwareVersion();
                if (!string.IsNullOrEmpty(shortFwVer)) {
                    // Only a CompareFirmwareVersion result of exactly 1 forces an update; other
                    // results and a missing firmware version leave it false.
                    mustUpdate = SpeakerInformationManager.SpeakerInfoPackage.CompareFirmwareVersion(shortFwVer, requiredVersion) == 1;
                }
            }
            return mustUpdate;
        }

        public static bool MeetsMinimumRecommendedVersion(this ISpeakerDevice pDevice) {
            if (pDevice == null) {
                return true;
            }

            var meetsMinimum = true;

            var minRecommendedVersion = pDevice.MetadataForKey("min_recommended_version");

            Version min;
            Version current;
            // Both values must parse as System.Version. A blank or unparsable value, such as one
            // with a bracketed suffix, leaves the result true.
            if (!string.IsNullOrEmpty(minRecommendedVersion) && Version.TryParse(minRecommendedVersion, out min) &&
                Version.TryParse(pDevice.FullFirmwareVersion, out current)) {
                // The device fails the minimum only when it is below it and newer firmware exists.
                // For example, min 2.0 and current 1.5 gives false if NewerFirmwareAvailable is
                // true, and true otherwise.
                if ((min.CompareTo(current) > 0) && pDevice.NewerFirmwareAvailable()) {
                    meetsMinimum = false;
                }
            }
            return meetsMinimum;
        }

        public static string MetadataForKey(this ISpeakerDevice pDevice, string key) {

            var package = pDevice.InfoPackage();

            // An empty string, not null, stands for "no package".
            var metadata = "";
            if (package != null) {
                metadata = package.MetadataForKey(key);          
            }
            return metadata;
        }

        /// <summary>
        /// Picks the firmware entry by short version. Returns an empty string when no entry matches
        /// or the key is missing, and logs only the missing-key case.
        /// </summary>
        public static string FirmwareMetadataForKey(this ISpeakerDevice pDevice, string key) {

            var package = pDevice.InfoPackage();
            var fwVer = pDevice.ShortFirmwareVersion();

            var firmware = package.BestMatchFirmware(fwVer);

            if (firmware == null) {
                return "";
            }

            if (!firmware.ContainsKey(key)) {
                _log.InfoFormat("FirmwareMetadataForKey:: No firmware metadata available for key {0} in SpeakerPackage {1}", key, package.MetadataForKey("ProductCode"));
                return string.Empty;
            }

            return firmware[key];
        }

        /// <summary>
        /// The same lookup for a package and a raw firmware version string, which is shortened
        /// first.
        /// </summary>
        public static string FirmwareMetadataForKey(this SpeakerInformationManager.SpeakerInfoPackage package, string firmwareVersion, string key) {
            
            var fwVer = ShortFirmwareVersion(firmwareVersion);
 
            var firmware = package.BestMatchFirmware(fwVer);

            if (firmware == null) {
                return  "";
            }


            if (!firmware.ContainsKey(key)) {
                _log.InfoFormat("FirmwareMetadataForKey:: No firmware metadata available for key {0} in SpeakerPackage {1}", key, package.MetadataForKey("ProductCode"));
                return string.Empty;
            }

            return firmware[key];
        }

        public static string GetUpgradingToFirmware(this ISpeakerDevice pDevice) {
            return pDevice.FirmwareMetadataForKey("firmware");
        }

        public static void DownloadFirmware(this ISpeakerDevice pDevice) {     
            // The download location and the checksum both come from the best-matching firmware
            // entry and are handed to the package's FetchFirmware.
            pDevice.InfoPackage().FetchFirmware(pDevice.FirmwareMetadataForKey("firmware_dl"), pDevice.FirmwareMetadataForKey("checksum"));
        }

        /// <summary>
        /// True when AppHighEnoughVersion accepts the firmware entry matched to the device's short
        /// version.
        /// </summary>
        private static bool HighEnoughVersion(this ISpeakerDevice pDevice) {
            var package = pDevice.InfoPackage();
            var fw = package.BestMatchFirmware(pDevice.ShortFirmwareVersion());

            return SpeakerInformationManager.SpeakerInfoPackage.AppHighEnoughVersion(fw);
        }

        private static bool HighEnoughVersion(this SpeakerInformationManager.SpeakerInfoPackage package, string firmwareVersion) {
            return SpeakerInformationManager.SpeakerInfoPackage.AppHighEnoughVersion(package.BestMatchFirmware(ShortFirmwareVersion(firmwareVersion)));
            
        }

        public static bool CheckIfCanDisplayUsb(this ISpeakerDevice pDevice) {
            var displayUsb = false;
            var package = pDevice.InfoPackage();
            // This lookup passes the full firmware version string rather than the shortened one.
            var fwDict = package.BestMatchFirmware(pDevice.FullFirmwareVersion);
            if (fwDict != null) {
                _log.Info("Will display USB - dict is !null");
                if (fwDict.ContainsKey("update_type")) {
                    _log.Info("Will display USB - Found key FwType");
                    // The update type is compared after uppercasing, so usb and USB both qualify.
                    if (fwDict["update_type"].ToUpperInvariant() == "USB") {
                        _log.Info("Will display USB - FwType is USB");
                        displayUsb = true;
                    } else {
                        _log.Info("Will not display USB - FwType is not USB");
                    }
                } else {
                    _log.Info("Will not display USB - Did not find key FwType");
                }
            } else {
                _log.Info("Will not display USB - dict is null");
            }
            // USB is offered only if the entry says USB and AppHighEnoughVersion accepts that same
            // entry.
            return (displayUsb && SpeakerInformationManager.SpeakerInfoPackage.AppHighEnoughVersion(fwDict));
        }

        /// <summary>
        /// Returns true of false depending on the product code
        /// </summary>
        /// <returns></returns>
        public static bool IsZD2B(this SpeakerInformationManager.SpeakerInfoPackage package) {
            return package.MetadataForKey("ProductCode") == "ZeppelinWireless";
        }

        /// <summary>
        /// Returns false it it cannot find an InfoPackage or if it IS NOT the ZD2B (If it is the ZD2B it will return true)
        /// </summary>
        /// <param name="pDevice"></param>
        /// <returns></returns>
        public static bool IsZD2B(this ISpeakerDevice pDevice) {
            var isZD2B = false;
            var package = pDevice.InfoPackage();
            if (package != null) {
                isZD2B = package.MetadataForKey("ProductCode") == "ZeppelinWireless";
            }
            return isZD2B;
        }


        //Return an action to navigate to the proper form from the main select button
        public static Action ChooseActionSelectClicked(this ISpeakerDevice pDevice) {

            // CheckPath runs first, so the cancelled, Bluetooth Low Energy and recovery states
            // override every other choice.
            var action = CheckPath(pDevice);

            if (action == null) {
                // Otherwise a forced update or recovery goes to the firmware flow. An offered
                // update the user has not ignored goes to the firmware settings page, and
                // everything else opens the device settings.
                if (pDevice.MustUpdate() || pDevice.RecoveryNeeded) {
                    action = pDevice.ChooseActionFirmwareClicked();
                } else if (pDevice.NewerFirmwareAvailable() && !pDevice.IsFirmwareBubbleIgnored()) {
                    //Firmware Upgrade
                    action = () => App.Instance.BWSetup.LoadDeviceConfigViewItem(EvviLio.Common.Enums.DeviceConfigViewItem.DeviceInfoSettings_Firmware, null);
                } else {
                    //Normal Path
                    action = () => App.Instance.BWSetup.LoadDeviceConfigViewItem(EvviLio.Common.Enums.DeviceConfigViewItem.DeviceInfoSettings, null);
                }
            }
            return action;
        }


        //Return an action to navigate to the proper form depending on the firmware update type
        public static Action ChooseActionFirmwareClicked(this ISpeakerDevice pDevice, object extraParam = null) {

            // extraParam is passed through to CheckPath and to whichever view the chosen action
            // loads.
            var action = CheckPath(pDevice, extraParam);

            if (action == null) {
                // USB, OTA and ISU open the what's-new page when the app is recent enough and the
                // control-update page otherwise. APP opens the outdated-firmware page. Any other
                // value opens the control-update page, including the empty string returned when no
                // firmware entry matches.
                switch (pDevice.UpdateType().ToUpperInvariant()) {
                    case "USB":
                    case "OTA":
                    case "ISU":
                        if (pDevice.HighEnoughVersion()) {
                            action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_WhatsNew, extraParam);
                            break;
                        }
                        //Speaker reported an update, but we're not high enough version
                        action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_ControlUpdateNeeded, extraParam);
                        break;
                    case "APP":
                        action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_OutdatedFirmware, extraParam);
                        break;
                    default:
                        action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_ControlUpdateNeeded, extraParam);
                        break;
                }
            }


            return action;
        }

        public static Action ChooseActionFirmwareClicked(this SpeakerInformationManager.SpeakerInfoPackage package, string firmwareVersion, object extraParam = null) {
            Action action = null;

            // Same mapping as the device overload, but read from the given package and firmware
            // version, and without the CheckPath overrides.
            switch (package.FirmwareMetadataForKey(firmwareVersion, "update_type").ToUpperInvariant()) {
                case "USB":
                case "OTA":
                case "ISU":
                    if (package.HighEnoughVersion(firmwareVersion)) {
                        action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_WhatsNew, extraParam);
                        break;
                    }
                    action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_ControlUpdateNeeded, extraParam);
                    break;
                case "APP":
                    action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_OutdatedFirmware, extraParam);
                    break;
                default:
                    action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_ControlUpdateNeeded, extraParam);
                    break;
            }

            return action;

        }





        private static Action CheckPath(ISpeakerDevice pDevice, object extraParam = null) {
            Action action = null;

            //Check for a cancelled update or cancelling
            if (pDevice.ConnectionType == SpeakerConnectionType.FirmwareUpdateCancelledState) {
                // The lambdas capture pDevice, so InfoPackage is looked up when the action is
                // invoked, not when it is chosen.
                action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_FinishFirmwareUpdate, pDevice.InfoPackage());
            } else if (pDevice.ConnectionType == SpeakerConnectionType.BluetoothLowEnergy) { //Check for ZD2B
                // On Bluetooth Low Energy, an update in progress reopens the update view; any
                // other state goes to the finishing view with the package.
                if (pDevice.FirmwareUpdateIsInProgress) {
                    action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_FirmwareUpdate, null);
                } else {
                    action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_FinishFirmwareUpdate, pDevice.InfoPackage());
                }
            }
            else if (pDevice.RecoveryNeeded) { //Check for ISU error
                action = () => App.Instance.BWSetup.LoadFirmwareUpdateViewItem(EvviLio.Common.Enums.FirmwareUpdateViewItem.Firmware_IsuFirmwareError, pDevice.InfoPackage());
            }
            // Null means none of the special states applies and the caller picks the path.
            return action;
        }




        public static int GetFlowDetail(this ISpeakerDevice pDevice) {
            if (pDevice == null) {
                return 0;
            }

            //FlowDetailID has three values
            //USB FlowID!=1 - SpeakerInfo/Updates/upgrade
            //OTA FlowDetailID==1 - OtaSpeakerInfo/Upgrade
            //ISU flowDetailID==2 - SpeakerInfo/ISU/ISU

            //OTA or USB Flow - This gets Update Type
            var fwType = pDevice.FirmwareMetadataForKey("update_type").ToUpperInvariant();
            // The switch uses the uppercased update type; USB and any unknown or empty type fall
            // through to 0.
            switch (fwType) {
                case "OTA":
                    return 1;
                case "ISU":
                    return 2;
                case "USB":
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Strips any bracketed suffix and the spaces around it, so 1.2.3 (45) becomes 1.2.3. A
        /// null device or an empty version gives an empty string.
        /// </summary>
        private static string ShortFirmwareVersion(this ISpeakerDevice pDevice) {
            if (pDevice == null) {
                return "";
            }
            if (string.IsNullOrEmpty(pDevice.FullFirmwareVersion)) {
                return "";
            }
            if (pDevice.FullFirmwareVersion.IndexOf('(') == -1) {
                return pDevice.FullFirmwareVersion;
            }
            return pDevice.FullFirmwareVersion.Substring(0, pDevice.FullFirmwareVersion.IndexOf('(')).Trim();
        }

        /// <summary>
        /// Same trimming for a plain string; unlike the device overload, it expects a non-null
        /// value.
        /// </summary>
        private static string ShortFirmwareVersion(string firmwareVersion) {
            if (firmwareVersion.IndexOf('(') == -1) {
                return firmwareVersion;
            }
            return firmwareVersion.Substring(0, firmwareVersion.IndexOf('(')).Trim();
        }

        public static string SmallMACAddress(this ISpeakerDevice pDevice) {
            // Removes the colons and drops the first six hex digits, so a twelve-digit MAC keeps
            // its last six.
            return pDevice.MacAddress.Replace(":", "").Substring(6);
        }
    }
}
