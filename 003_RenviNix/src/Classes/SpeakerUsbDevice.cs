/*
 * Represents one USB-attached speaker and reads its hardware revision from the registry. The
 * constructor fills in fixed placeholder details. The discovery code then sets DevicePath, Vid and
 * Pid. GetRevision uses Vid and Pid to find the device's enumeration key and parses the revision
 * out of its HardwareID value.
 */
using System;
using RenviNix.Interfaces;
using Interop.UPNPlib;
using Microsoft.Win32;

namespace RenviNix.Classes
{
    /// <summary>
    /// Simple class to store our usb device, and from there get the revision out of it.
    /// </summary>
    internal sealed class SpeakerUsbDevice : SpeakerDevice
    {
		internal string DevicePath { get; set; }

        /// <summary>
        /// The discovery code sets this as unpadded uppercase hex, so 0x1A becomes "1A". It is read
        /// only by GetRegistryKeyLocation, which matches it case-insensitively as a substring.
        /// </summary>
        internal string Vid { private get; set; }
        internal string Pid { private get; set; }
        internal string Rev { get; private set; }

	    /// <summary>
		/// Performs the main setting up of the device, giving it some dummy details
	    /// </summary>
	    internal SpeakerUsbDevice()
	    {
		    CreatedDateTime = DateTime.UtcNow;
		    Name = "Zeppelin Air";
		    MacAddress = "EC:66:D1:00:00:00";
		    FullFirmwareVersion = "1.00.00";
		    IPAddress = "000.000.00.0";
		    ConnectionType = SpeakerConnectionType.UsbConnection;
		    SSID = "XXXXX";
	    }

		/// <summary>
		/// If no key is found or the key cannot be opened, Rev is not assigned. If HardwareID has
		/// no REV part, Rev is set to "". Only the first HardwareID entry is parsed:
		/// "USB\VID_001A&amp;PID_0B00&amp;REV_0102" yields "0102".
		/// </summary>
		internal void GetRevision()
		{
			string revision = "";
			string key = GetRegistryKeyLocation();

			if (string.IsNullOrEmpty(key))
			{
				return;
			}

			using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(key))
			{
				if (rk == null) { return; }
				string[] hardwareId = (string[])rk.GetValue("HardwareID");

				if (hardwareId != null)
				{
                    foreach (string thisPart in hardwareId[0].Split('&'))
                    {
						if (thisPart.Contains("_"))
						{
							string[] fileParts = thisPart.Split('_');
							if (fileParts.Length == 2 && fileParts[0].Contains("REV"))
							{
								revision = fileParts[1];
							    break;
							}
						}
					}    
				}
			}
	        
			Rev = revision;
		}

	    /// <summary>
	    /// Returns the first instance subkey under the first USB enumeration subkey whose name
	    /// contains both Vid and Pid, ignoring case, or "" when none matches.
	    /// </summary>
	    private string GetRegistryKeyLocation()
		{
			string location = "";
			
			//look in the usb keys for known vid and pid.
			using (var rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
			{
				if (rk == null) { return location; }
				foreach (string subKeyName in rk.GetSubKeyNames())
				{
					if (subKeyName.ToUpperInvariant().Contains(Vid.ToUpperInvariant()) &&
						subKeyName.ToUpperInvariant().Contains(Pid.ToUpperInvariant()))
					{
						using (var rkSub2 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB" + @"\" + subKeyName))
						{
                            // If a matching subkey cannot be opened, the search ends with "" and
                            // later subkeys are not tried.
                            if (rkSub2 == null) { return location; }

                            string[] subsubKeyNames = rkSub2.GetSubKeyNames();
							if (subsubKeyNames.Length > 0)
							{
								location = string.Format(@"{0}\{1}\{2}", @"SYSTEM\CurrentControlSet\Enum\USB", subKeyName, subsubKeyNames[0]);
								break;
							}
						}
					}
				}
			}

			return location;
		}
    }
}
