/*
 * Talks to a networked device over an HTTP API of GET, SET and LIST_GET_NEXT requests on named
 * nodes, each carrying a fixed pin, and exposes the results through IUPnPInteraction. Every public
 * operation goes through ProcessGetNode, ProcessSetNode or the list helpers. These call
 * InterfaceWithNodeAsync or InterfaceWithListNodeAsync to build a URL from the base address in
 * _ip, then parse the XML reply for its status text and value. Reads and writes retry up to
 * MaxAttempts times, while Wi-Fi scans and update checks poll a state node every two seconds up to
 * MaxScanAttempts times. Raw values are converted on the way out: hex SSIDs become text, numeric
 * IPs become dotted form, and "0"/"1" become bools. Network setup writes several nodes in parallel
 * and writes the commit node only when all queued writes were accepted.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using DeviceLibrary.Core.DeviceInterfaces;
using DeviceLibrary.Core.Models;
using Interop.UPNPlib;
using DeviceLibrary.Win.Tools;
using Logger.Core;

#endregion

namespace DeviceLibrary.Win.UPnP
{
	/// <summary>
	/// All instance fields are readonly and set in a constructor, so the parallel writes in
	/// ConnectToWirelessNetwork share no mutable instance state.
	/// </summary>
	class FrontierUPnPInteraction : IUPnPInteraction
	{
		#region Private members

		#region Static members

		static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Sent as the pin query parameter on every request built in this class.
		/// </summary>
		const int Pin = 1234;
		/// <summary>
		/// Number of tries for a single node read, write or list page before giving up.
		/// </summary>
		const int MaxAttempts = 3;
		/// <summary>
		/// Number of polls of a scan or update-check state node; with a two-second sleep between
		/// polls, this bounds the sleeping to about 38 seconds.
		/// </summary>
		const int MaxScanAttempts = 20;
		/// <summary>
		/// A reply must carry this status text for a read or write to count as accepted; any other
		/// status, including a parse failure mapped to ErrorFlag, counts as failure.
		/// </summary>
		private const string SuccessFlag = "FS_OK";
		const string ErrorFlag = "FS_FAIL";
		/// <summary>
		/// IsNodeImplemented looks for this text anywhere in the raw reply.
		/// </summary>
		const string NotImplementedFlag = "FS_NODE_DOES_NOT_EXIST";

		const string InfoFriendlyName = "netremote.sys.info.friendlyName";
		const string InfoVersion = "netremote.sys.info.version";
		const string InfoUuid = "netremote.sys.info.dmruuid";

		const string SoftApMacAddress = "netRemote.sys.net.softAP.macAddress";
		const string SoftApInterfaceEnable = "netRemote.sys.net.softAP.interfaceEnable";
		const string SoftApInterfaceActive = "netRemote.sys.net.softAP.interfaceActive";

		const string WiredMacAddress = "netRemote.sys.net.wired.macAddress";
		const string WiredInterfaceEnable = "netRemote.sys.net.wired.interfaceEnable";

		const string WlanMacAddress = "netRemote.sys.net.wlan.macAddress";
		const string WlanInterfaceEnable = "netRemote.sys.net.wlan.interfaceEnable";

		const string WlanConnectedSsid = "netRemote.sys.net.wlan.connectedSSID";
		const string WlanRssi = "netRemote.sys.net.wlan.rssi";
		const string WlanScan = "netRemote.sys.net.wlan.scan";
		const string WlanScanList = "netRemote.sys.net.wlan.scanList";

		const string WlanPassphrase = "netRemote.sys.net.wlan.setPassphrase";
		const string WlanAp = "netRemote.sys.net.wlan.selectAP";

		const string WlanSetSsid = "netRemote.sys.net.wlan.setSSID";
		const string WlanSetEncryption = "netRemote.sys.net.wlan.setEncType";
		const string WlanSetAuthorization = "netRemote.sys.net.wlan.setAuthType";

		const string Dhcp = "netRemote.sys.net.ipConfig.dhcp";
		const string IpAddress = "netRemote.sys.net.ipConfig.address";
		const string SubnetMask = "netRemote.sys.net.ipConfig.subnetMask";
		const string Gateway = "netRemote.sys.net.ipConfig.gateway";
		const string DnsPrimary = "netRemote.sys.net.ipConfig.dnsPrimary";
		const string DnsSecondary = "netRemote.sys.net.ipConfig.dnsSecondary";
		const string RsaKey = "netRemote.sys.rsa.publicKey";

		const string Commit = "netRemote.sys.net.commitChanges";

		const string IsuState = "netRemote.sys.isu.state";
		const string IsuControl = "netRemote.sys.isu.control";
		const string IsuVersion = "netRemote.sys.isu.version";
		const string IsuSummary = "netRemote.sys.isu.summary";
		const string IsuUpdateProgress = "netRemote.sys.isu.softwareUpdateProgress";
		const string IsuMandatory = "netRemote.sys.isu.mandatory";

		const string BluetoothPairingList = "netRemote.bluetooth.pairingList";
		const string BluetoothFactoryReset = "netRemote.bluetooth.factoryReset";
		const string BluetoothUpdatePdl = "netRemote.bluetooth.updatePDL";

		const string CompanionVersion = "netRemote.companion.info.version";

		#endregion Static members

		/// <summary>
		/// Null when the instance was built from an IP address; GetSerial then falls back to the
		/// MAC address.
		/// </summary>
		private readonly IUPnPDevice _device;
		private readonly IHttpClientFactory _clientFactory;
		private readonly string _ip;

		#endregion

		public FrontierUPnPInteraction(IUPnPDevice device, IHttpClientFactory clientFactory)
		{
			_device = device;
			_clientFactory = clientFactory;
			var presUrl = device.PresentationURL;
			if (!string.IsNullOrEmpty(presUrl))
			{
				_ip = presUrl.Contains(":") && presUrl.LastIndexOf(":", StringComparison.Ordinal) > 6
					? presUrl.Substring(0, presUrl.LastIndexOf(':'))
					: presUrl;
			}
		}

		public FrontierUPnPInteraction(string ipAddress, IHttpClientFactory clientFactory)
		{
			_clientFactory = clientFactory;
			if (ipAddress.StartsWith("http://"))
			{
				_ip = ipAddress;
			}
			else
			{
				_ip = string.Format("http://{0}", ipAddress);
			}
		}

		#region IUPnPInteraction

		string IUPnPInteraction.GetFriendlyName()
		{
			return ProcessGetNode(InfoFriendlyName);
		}

		string IUPnPInteraction.GetFirmwareVersion()
		{
			// The version is read from the companion node, not from InfoVersion; dashes become
			// dots, so "1-2-3" gives "1.2.3". An empty read returns "".
			var version = ProcessGetNode(CompanionVersion);
			if (!string.IsNullOrEmpty(version) && version.Contains("-"))
			{
				version = version.Replace("-", ".");
			}
			return version;
		}

		string IUPnPInteraction.GetUuid()
		{
			return ProcessGetNode(InfoUuid);
		}

		string IUPnPInteraction.GetMacAddress()
		{
			// Costs one to four node reads through GetConnectionType before the MAC read itself;
			// an Unknown connection yields "".
			switch (((IUPnPInteraction)this).GetConnectionType())
			{
				case NetworkConnectionType.Ap:
					return ProcessGetNode(SoftApMacAddress);
				case NetworkConnectionType.Ethernet:
					return ProcessGetNode(WiredMacAddress);
				case NetworkConnectionType.Wlan:
					return ProcessGetNode(WlanMacAddress);
				default:
					Logger.WarnFormat("Could not find an enabled interface for the mac address");
					return "";
			}
		}

		string IUPnPInteraction.GetSerial()
		{
			string serial;
			// Without a UPnP device, the MAC address serves as the serial.
			if (_device == null)
			{
				serial = ((IUPnPInteraction)this).GetMacAddress();
			}
			else
			{
				Logger.Debug("Getting Serial Number");
				var upnpSerial = _device.SerialNumber;
				// Keeps only the last seven characters, so "ABCDEFGHIJ" gives "DEFGHIJ"; shorter
				// or empty serials pass through unchanged.
				if (!string.IsNullOrEmpty(upnpSerial) && upnpSerial.Length > 7)
				{
					Logger.Debug("Serial is > 7");
					serial = upnpSerial.Substring(upnpSerial.Length - 7);
				}
				else
				{
					serial = upnpSerial;
				}
			}
			Logger.DebugFormat("Used Serial is {0}", serial);
			return serial;
		}

		string IUPnPInteraction.GetCurrentSsid()
		{
			// The node returns the SSID as hex text, which ParseHexStringForSsid decodes.
			var hexString = ProcessGetNode(WlanConnectedSsid);
			return ParseHexStringForSsid(hexString);
		}

		string IUPnPInteraction.GetWlanRssi()
		{
			return ProcessGetNode(WlanRssi);
		}

		string IUPnPInteraction.GetIpAddress()
		{
			// The node returns the address as a decimal integer; IpToString turns it into dotted
			// form.
			var ip = ProcessGetNode(IpAddress);
			return IpToString(ip);
		}

		string IUPnPInteraction.GetSubnet()
		{
			var subnet = ProcessGetNode(SubnetMask);
			return IpToString(subnet);
		}

		string IUPnPInteraction.GetGateway()
		{
			var gateway = ProcessGetNode(Gateway);
			return IpToString(gateway);
		}

		string IUPnPInteraction.GetPrimaryDns()
		{
			var dns = ProcessGetNode(DnsPrimary);
			return IpToString(dns);
		}

		string IUPnPInteraction.GetSecondaryDns()
		{
			var dns = ProcessGetNode(DnsSecondary);
			return IpToString(dns);
		}

		bool IUPnPInteraction.GetIsUsingDhcp()
		{
			var dhcpValue = ProcessGetNode(Dhcp);
			// Any value other than "1" or a parsable "true" counts as static addressing.
			return ParseAsBool(dhcpValue);
		}

		WlanAuthorizationType IUPnPInteraction.GetAuthType()
		{
			// The node value is cast straight to the enum, so its numbers must match the device's;
			// an empty read gives Open, and non-numeric text makes int.Parse throw a
			// FormatException.
			var authType = ProcessGetNode(WlanSetAuthorization);
			if (string.IsNullOrEmpty(authType))
			{
				return WlanAuthorizationType.Open;
			}

			return (WlanAuthorizationType)int.Parse(authType);
		}

		WlanEncryptionType IUPnPInteraction.GetEncryptionType()
		{
			// Same rules as GetAuthType: an empty read gives None, otherwise the number is cast
			// directly.
			var encryption = ProcessGetNode(WlanSetEncryption);
			if (string.IsNullOrEmpty(encryption))
			{
				return WlanEncryptionType.None;
			}

			return (WlanEncryptionType)int.Parse(encryption);
		}

		NetworkConnectionType IUPnPInteraction.GetConnectionType()
		{
			// Interfaces are checked in the order soft AP, wireless, wired, so when both wireless
			// and wired are enabled, Wlan is reported.
			var softEnabled = ProcessGetNode(SoftApInterfaceEnable);
			if (ParseAsBool(softEnabled))
			{
				//This unit is currently cradled
				var type = NetworkConnectionType.Ap;
				var activeEnabled = ProcessGetNode(SoftApInterfaceActive);
				int activeValue;
				// When soft AP is enabled, the active-interface value picks the type: 0 is Ap, 1
				// is Ethernet, 2 is Wlan; a non-numeric or out-of-range value leaves Ap.
				if (int.TryParse(activeEnabled, out activeValue))
				{
					switch (activeValue)
					{
						case 0:
							type = NetworkConnectionType.Ap;
							break;
						case 1:
							type = NetworkConnectionType.Ethernet;
							break;
						case 2:
							type = NetworkConnectionType.Wlan;
							break;
						default:
							Logger.WarnFormat("Got an unknown response from SoftApInterfaceEnable - [{0}]", softEnabled);
							break;
					}
				}

				return type;
			}

			var wlanEnabled = ProcessGetNode(WlanInterfaceEnable);
			if (ParseAsBool(wlanEnabled))
			{
				return NetworkConnectionType.Wlan;
			}

			var wiredEnabled = ProcessGetNode(WiredInterfaceEnable);
			if (ParseAsBool(wiredEnabled))
			{
				return NetworkConnectionType.Ethernet;
			}

			return NetworkConnectionType.Unknown;
		}

		IList<NetworkModel> IUPnPInteraction.GetWirelessNetworks()
		{
			Logger.Info("Setting wlan interface to on");
			// The interface is switched on and a scan started before polling; the results of these
			// two writes are not checked.
			ProcessSetNode(WlanInterfaceEnable, "1");
			Logger.Info("Setting wlan scan to on");
			ProcessSetNode(WlanScan, "1");
			var attempts = 0;
			var scan = 1;
			while (scan == 1)
			{
				// A reply that does not parse as a number sets scan to 0, which ends the loop as
				// if the scan had finished.
				int.TryParse(ProcessGetNode(WlanScan), out scan);
				if (scan == 1)
				{
					attempts++;
					// The 20th in-progress reply breaks without sleeping, so at most 19 two-second
					// waits occur.
					if (attempts == MaxScanAttempts)
					{
						break;
					}
					System.Threading.Thread.Sleep(2000);
				}
			}

			// Reaching the poll limit returns an empty list rather than a partial one.
			if (attempts != MaxScanAttempts)
			{
				Logger.Info("Scanning complete, commence pulling wireless networks");
				return ProcessWirelessNetworks();
			}
			Logger.Info("Scanning failed, could not continue");
			return new List<NetworkModel>();
		}

		IList<string> IUPnPInteraction.GetPairedDeviceList()
		{
			return ProcessPairedList();
		}

		bool IUPnPInteraction.SupportsClearingPairedDeviceList()
		{
			// Probes with a SET of "0" rather than a GET, because a non-empty value makes
			// IsNodeImplemented send a SET request.
			return IsNodeImplemented(BluetoothFactoryReset, "0");
		}

		bool IUPnPInteraction.ClearPairedDeviceList()
		{
			// The pairing-list update runs only after the reset is accepted and a three-second
			// wait; the method returns the result of the last write attempted.
			var wasSuccessful = ProcessSetNode(BluetoothFactoryReset, "1");
			if (wasSuccessful)
			{
				TaskEx.Delay(3000).Wait();
				wasSuccessful = ProcessSetNode(BluetoothUpdatePdl, "1");
			}
			return wasSuccessful;
		}

		bool IUPnPInteraction.SetFriendlyName(string newName)
		{
			// The name is URL-escaped because it is placed in the value query parameter.
			return ProcessSetNode(InfoFriendlyName, Uri.EscapeDataString(newName));
		}

		bool IUPnPInteraction.ConnectToWirelessNetwork(NetworkModel network)
		{
			Logger.Info("Switching interfaces ready to setup");
			// The RSA key read starts at once in the background and is awaited only if a
			// passphrase needs encrypting.
			var rsaTask = TaskEx.Run(() => ProcessGetNode(RsaKey));
			var connectionActions = new List<Action>();
			// Any connection type other than Wired enables wireless and disables wired; the two
			// writes run in parallel and their results are discarded.
			switch (network.ConnectionType)
			{
				case ConnectionType.Wired:
					connectionActions.Add(() => ProcessSetNode(WlanInterfaceEnable, "0"));
					connectionActions.Add(() => ProcessSetNode(WiredInterfaceEnable, "1"));
					break;
				default:
					connectionActions.Add(() => ProcessSetNode(WiredInterfaceEnable, "0"));
					connectionActions.Add(() => ProcessSetNode(WlanInterfaceEnable, "1"));
					break;
			}
			Parallel.Invoke(connectionActions.ToArray());
			var tasks = new List<Task>();
			// The DHCP flag is written synchronously, before any address writes are queued.
			if (network.DhcpEnabled)
			{
				Logger.Info("Setting up via DHCP");
				ProcessSetNode(Dhcp, "1");
			}
			else
			{
				Logger.Info("Setting up via Static");
				ProcessSetNode(Dhcp, "0");
				tasks.Add(TaskEx.Run(() => ProcessSetNode(IpAddress, StringToIp(network.IpAddress).ToString())));
				tasks.Add(TaskEx.Run(() => ProcessSetNode(SubnetMask, StringToIp(network.SubnetMask).ToString())));
				tasks.Add(TaskEx.Run(() => ProcessSetNode(Gateway, StringToIp(network.Gateway).ToString())));
				// Empty DNS entries are skipped rather than written as zero.
				if (!string.IsNullOrEmpty(network.DnsPrimary))
				{
					tasks.Add(TaskEx.Run(() => ProcessSetNode(DnsPrimary, StringToIp(network.DnsPrimary).ToString())));
				}
				if (!string.IsNullOrEmpty(network.DnsSecondary))
				{
					tasks.Add(TaskEx.Run(() => ProcessSetNode(DnsSecondary, StringToIp(network.DnsSecondary).ToString())));
				}
			}
			// With an identifier (the key attribute from a scan result), the access point is
			// selected directly; otherwise SSID, encryption and authorization are written from the
			// model, with the enums sent as their integer values.
			if (!string.IsNullOrEmpty(network.Identifier))
			{
				Logger.Info("Already have network identifier");
				tasks.Add(TaskEx.Run(() => ProcessSetNode(WlanAp, Uri.EscapeDataString(network.Identifier))));
			}
			else
			{
				Logger.Info("Missing network identifier, performing manual network setup");
				tasks.Add(TaskEx.Run(() => ProcessSetNode(WlanSetSsid, Uri.EscapeDataString(network.Ssid ?? string.Empty))));
				tasks.Add(TaskEx.Run(() => ProcessSetNode(WlanSetEncryption, Convert.ToInt32(network.WlanEncryption).ToString())));
				tasks.Add(TaskEx.Run(() => ProcessSetNode(WlanSetAuthorization, Convert.ToInt32(network.WlanAuthorization).ToString())));
			}
			// The passphrase is written only when Privacy is "1" and an SSID is present.
			if (network.Privacy == "1" && !string.IsNullOrEmpty(network.Ssid))
			{
				Logger.Info("Network privacy detected");
				var rsaKeyRaw = rsaTask.Result;
				// The key reply is expected as "exponent:modulus" in hex; a reply without a colon
				// makes rsaKeys[1] throw.
				var rsaKeys = rsaKeyRaw.Split(':');
				using (var rsa = new RSACryptoServiceProvider())
				{
					rsa.ImportParameters(new RSAParameters { Exponent = StringToByteArray(rsaKeys[0]), Modulus = StringToByteArray(rsaKeys[1]) });
					// Passing false selects PKCS#1 v1.5 padding; the cipher bytes are sent as
					// uppercase hex with BitConverter's dashes removed.
					var encrypted = rsa.Encrypt(Encoding.UTF8.GetBytes(network.Password), false);
					var cipher = BitConverter.ToString(encrypted).Replace("-", "");
					tasks.Add(TaskEx.Run(() => ProcessSetNode(WlanPassphrase, cipher)));
				}
			}
			TaskEx.WhenAll(tasks).Wait();
			// Every queued task is a Task<bool> from ProcessSetNode; a single rejected write
			// returns false, and the commit node is then not written.
			if (tasks.OfType<Task<bool>>().Any(t => !t.Result))
			{
				Logger.Warn("One or more network settings were not accepted by the device");
				return false;
			}
			return ProcessSetNode(Commit, "1");
		}

		/// <summary>
		/// Values are cast from the isu.state node by position: 0 is Idle, 1 CheckInProgess, 2
		/// UpdateAvailable, 3 UpdateNotAvailable, and 4 CheckFailed.
		/// </summary>
		internal enum IsuReturnStates
		{
			Idle, CheckInProgess, UpdateAvailable, UpdateNotAvailable, CheckFailed
		}

		internal IsuReturnStates GetIsuState()
		{
			Logger.Info("Setting isu to scan");
			// Writes 2 to the control node to start a check, then polls while the state reads 1.
			ProcessSetNode(IsuControl, "2");
			var attempts = 0;
			var scan = 1;
			while (scan == 1)
			{
				int.TryParse(ProcessGetNode(IsuState), out scan);
				if (scan == 1)
				{
					attempts++;
					if (attempts == MaxScanAttempts)
					{
						break;
					}
					System.Threading.Thread.Sleep(2000);
				}
			}
			// After the poll limit this returns CheckInProgess; an unparsable reply yields Idle,
			// and any number outside 0–4 casts to an unnamed enum value.
			return (IsuReturnStates)scan;
		}

		internal void StartIsuUpdate()
		{
			Logger.Info("Setting firmware to update");
			// Writes 1 to the control node without checking the result; progress is then read
			// through GetIsuProgress.
			ProcessSetNode(IsuControl, "1");
		}

		internal string GetIsuProgress()
		{
			// Returns the raw node value, or "" if every attempt failed.
			return ProcessGetNode(IsuUpdateProgress);
		}

		#endregion

		#region Private methods

		/// <summary>
		/// A non-empty extraData makes this a SET request. The node counts as implemented when any
		/// reply arrives that lacks NotImplementedFlag, even one with a failure status, while an
		/// empty reply counts as not implemented.
		/// </summary>
		bool IsNodeImplemented(string node, string extraData = "")
		{
			var wasImplemented = false;
			// Sends a single request with no retry.
			var task = InterfaceWithNodeAsync(node, extraData);
			var ex = task.Exception;
			if (ex == null)
			{
				var result = task.Result;
				if (!string.IsNullOrEmpty(result))
				{
					wasImplemented = !task.Result.Contains(NotImplementedFlag);
				}
			}
			else
			{
				Logger.WarnFormat("Error occurred on GetNode - {0}", ex.GetBaseException());
			}
			Logger.InfoFormat("Node [{0}] implemented - [{1}]", node, wasImplemented);
			return wasImplemented;
		}

		string ProcessGetNode(string node)
		{
			//Call fsapi/GET/node?pin=XXXXXXXX
			var data = "";
			// A reply with a non-success status clears data and tries again, so after three
			// failures the method returns "".
			for (var attempt = 0; attempt < MaxAttempts; attempt++)
			{
				//Attempt request
				var task = InterfaceWithNodeAsync(node);
				var ex = task.Exception;
				if (ex == null)
				{
					//Task completed
					if (TryParseXmlForValue(task.Result, out data))
					{
						//We got what we wanted
						break;
					}
					//If the fsapiResponse tell us it failed, we fail
					data = string.Empty;
				}
				else
				{
					//Task faulted
					Logger.WarnFormat("Error occurred on GetNode - {0}", ex.GetBaseException());
				}
			}
			return data;
		}

		/// <summary>
		/// Faults and rejections are retried without logging; the method returns false after three
		/// unsuccessful tries.
		/// </summary>
		bool ProcessSetNode(string node, string newData)
		{
			//Call fsapi/SET/node?pin=XXXXXXXX&data=NewData
			var wasSuccessful = false;
			for (var attempt = 0; attempt < MaxAttempts; attempt++)
			{
				//Attempt set
				var task = InterfaceWithNodeAsync(node, newData);
				var ex = task.Exception;
				if (ex == null)
				{
					//Task completed
					if (ParseXmlForSuccess(task.Result))
					{
						//Our request was accept
						wasSuccessful = true;
						break;
					}
				}
			}
			return wasSuccessful;
		}

		IList<NetworkModel> ProcessWirelessNetworks()
		{
			var networks = new List<NetworkModel>();
			// start is the list key to continue after; 0 makes InterfaceWithListNodeAsync begin
			// from the start of the list.
			uint start = 0;

			var finished = false;
			while (!finished)
			{
				for (var attempt = 0; attempt < MaxAttempts; attempt++)
				{
					//Attempt request
					var task = InterfaceWithListNodeAsync(WlanScanList, start.ToString());
					var ex = task.Exception;
					if (ex == null)
					{
						//Task completed
						IList<NetworkModel> tempNetworks;
						var success = TryParseXmlForNetworks(task.Result, out tempNetworks);
						// Item1 says whether the status was success, and Item2 whether the reply
						// marked the end of the list; networks parsed from a page with a failure
						// status are not added.
						if (success.Item1)
						{
							//Our request passed
							networks.AddRange(tempNetworks);
							//How was the batch
							if (success.Item2)
							{
								//The list ended
								finished = true;
								break;
							}
							//We should only ask for 10 at a time after the first 10
							if (start == 0)
							{
								// The second page starts at 9 and later pages add 10, so requests
								// use 0, 9, 19, 29 and so on.
								start = 9;
								break;
							}
							start += 10;
							break;
						}
					}
					//Do not spam request, bail out if attempts are too high
					if (attempt == MaxAttempts - 1)
					{
						// Three failed tries on one page end the whole listing, returning whatever
						// earlier pages gave.
						finished = true;
					}
				}
			}
			return networks;
		}

		IList<string> ProcessPairedList()
		{
			var list = new List<BluetoothModel>();
			// Unlike "0", this start value is sent as it is, and only one page of at most ten
			// devices is read.
			const string startNumber = "x";//Start in the present
			var task = InterfaceWithListNodeAsync(BluetoothPairingList, startNumber);
			var ex = task.Exception;
			if (ex == null)
			{
				IList<BluetoothModel> pairedModels;
				var parsedList = TryParseXmlForPairedList(task.Result, out pairedModels);
				if (parsedList.Item1)
				{
					list.AddRange(pairedModels);
				}
			}
			// Devices with an empty name are dropped, so the result holds only non-empty names.
			var listAsString = list.Select(i =>
			{
				if (string.IsNullOrEmpty(i.BluetoothDeviceName))
				{
					return null;
				}
				return i.BluetoothDeviceName;
			}).ToList();
			listAsString.RemoveAll(c => c == null);
			return listAsString;
		}

		async Task<string> InterfaceWithNodeAsync(string node, string newData = "")
		{
			var data = "";
			//Format request
			string getUrl;
			// An empty value turns the request into a GET, so a SET can never send an empty value.
			if (string.IsNullOrEmpty(newData))
			{
				getUrl = string.Format("{0}/fsapi/GET/{1}?pin={2}", _ip, node, Pin);
			}
			else
			{
				getUrl = string.Format("{0}/fsapi/SET/{1}?pin={2}&value={3}", _ip, node, Pin, newData);
			}
			Logger.DebugFormat("Sending request {0}", getUrl);
			// A new client is taken from the factory and disposed for each request.
			using (var client = _clientFactory.GetHttpClient())
			{
				var httpData = await client.GetAsync(getUrl).Result.Content.ReadAsStringAsync();
				Logger.InfoFormat("Data from node [{1}]\n{2}", _ip, node, httpData);
				data = httpData;
			}
			return data;
		}

		async Task<string> InterfaceWithListNodeAsync(string node, string incNumber)
		{
			var data = "";
			//Format request
			var listSize = 10;
			// "0" is replaced by uint.MaxValue, "4294967295", as the starting key; any other value
			// is sent unchanged.
			if (incNumber == "0")
			{
				//Start in the past
				incNumber = uint.MaxValue.ToString();
			}
			var getUrl = string.Format("{0}/fsapi/LIST_GET_NEXT/{1}/{2}?maxItems={3}&pin={4}", _ip, node, incNumber, listSize, Pin);
			Logger.DebugFormat("Sending request {0}", getUrl);
			using (var client = _clientFactory.GetHttpClient())
			{
				data = await client.GetAsync(getUrl).Result.Content.ReadAsStringAsync();
			}
			return data;
		}

		/// <summary>
		/// Returns true only when the text of the first node inside the fsapiResponse root equals
		/// SuccessFlag; empty input or malformed XML gives false.
		/// </summary>
		bool ParseXmlForSuccess(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return false;
			}

			string fsapiResult;
			try
			{
				using (var stringReader = new StringReader(input))
				{
					var xmlSettings = new XmlReaderSettings();
					xmlSettings.IgnoreWhitespace = true;
					using (var reader = XmlReader.Create(stringReader, xmlSettings))
					{
						reader.MoveToContent();
						reader.ReadStartElement("fsapiResponse");
						fsapiResult = reader.ReadString();
					}
				}
			}
			catch (XmlException xEx)
			{
				Logger.ErrorFormat("Error parsing the xml - {0} ex - {1}", input, xEx);
				fsapiResult = ErrorFlag;
			}
			return fsapiResult == SuccessFlag;
		}

		/// <param name="value">empty on fail</param>
		bool TryParseXmlForValue(string input, out string value)
		{
			if (string.IsNullOrEmpty(input))
			{
				value = "";
				return false;
			}

			string fsapiResult;
			try
			{
				using (var stringReader = new StringReader(input))
				{
					var xmlSettings = new XmlReaderSettings();
					xmlSettings.IgnoreWhitespace = true;
					using (var reader = XmlReader.Create(stringReader, xmlSettings))
					{
						// Expects the root, then a first child holding the status text, then a
						// value element; ReadString consumes the status text and ReadEndElement
						// consumes its closing tag.
						reader.MoveToContent();
						reader.ReadStartElement("fsapiResponse");
						fsapiResult = reader.ReadString();
						reader.ReadEndElement();
						reader.ReadStartElement("value");
						value = reader.ReadString();
					}
				}
			}
			catch (XmlException xEx)
			{
				Logger.ErrorFormat("Error parsing the xml - {0} ex - {1}", input, xEx);
				fsapiResult = ErrorFlag;
				value = "";
			}
			// value keeps whatever the reply held even when the status is not success;
			// ProcessGetNode discards it in that case.
			return fsapiResult == SuccessFlag;
		}

		/// <param name="networks">empty on fail</param>
		Tuple<bool, bool> TryParseXmlForNetworks(string input, out IList<NetworkModel> networks)
		{
			// Parses the input twice: a streaming read for the status text, then an XDocument pass
			// over every item element.
			if (string.IsNullOrEmpty(input))
			{
				networks = null;
				return Tuple.Create(false, false);
			}

			string fsapiResult;
			try
			{
				using (var stringReader = new StringReader(input))
				{
					var xmlSettings = new XmlReaderSettings();
					xmlSettings.IgnoreWhitespace = true;
					using (var reader = XmlReader.Create(stringReader, xmlSettings))
					{
						reader.MoveToContent();
						reader.ReadStartElement("fsapiResponse");
						fsapiResult = reader.ReadString();
						reader.ReadEndElement();
					}
				}
			}
			catch (XmlException xEx)
			{
				Logger.ErrorFormat("Error parsing the xml - {0} ex - {1}", input, xEx);
				fsapiResult = ErrorFlag;
			}

			//Go get the data from the xml
			try
			{
				// DTD processing is prohibited and no resolver is set for the full document load.
				var doc = XDocument.Load(XmlReader.Create(new StringReader(input), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
				// Each item's key attribute becomes Identifier, and privacy, ssid and
				// wpscapability come from the first descendant carrying an attribute with that
				// value; a missing field makes First throw InvalidOperationException, which fails
				// the whole page.
				var networkList = doc.Descendants("item").Select(network => new NetworkModel
				{
					Identifier = network.Attribute("key").Value,
					Privacy = network.Descendants()
						.First(node => node.Attributes().Any(nodeAtt => nodeAtt.Value == "privacy"))
						.Value,
					Ssid = ParseHexStringForSsid(network.Descendants()
												.First(node => node.Attributes().Any(nodeAtt => nodeAtt.Value == "ssid"))
												.Value),
					WpsCapability = network.Descendants()
												.First(node => node.Attributes().Any(nodeAtt => nodeAtt.Value == "wpscapability"))
												.Value
				});
				// ToList runs the lazy query inside the try, so the exceptions above are caught
				// here.
				networks = networkList.ToList();
			}
			catch (Exception ex) when (ex is XmlException || ex is InvalidOperationException)
			{
				Logger.ErrorFormat("Error parsing the xml - {0} ex - {1}", input, ex);
				networks = new List<NetworkModel>();
				return Tuple.Create(false, false);
			}
			// The end marker is found by a plain substring search on the raw reply.
			return Tuple.Create(fsapiResult == SuccessFlag, input.Contains("listend"));
		}

		/// <summary>
		/// Same two-pass shape as TryParseXmlForNetworks, reading each item's bluetoothdevicename
		/// and bluetoothmacaddress fields.
		/// </summary>
		Tuple<bool, bool> TryParseXmlForPairedList(string input, out IList<BluetoothModel> paired)
		{
			if (string.IsNullOrEmpty(input))
			{
				paired = null;
				return Tuple.Create(false, false);
			}

			string fsapiResult;
			try
			{
				using (var stringReader = new StringReader(input))
				{
					var xmlSettings = new XmlReaderSettings();
					xmlSettings.IgnoreWhitespace = true;
					using (var reader = XmlReader.Create(stringReader, xmlSettings))
					{
						reader.MoveToContent();
						reader.ReadStartElement("fsapiResponse");
						fsapiResult = reader.ReadString();
						reader.ReadEndElement();
					}
				}
			}
			catch (XmlException xEx)
			{
				Logger.ErrorFormat("Error parsing the xml - {0} ex - {1}", input, xEx);
				fsapiResult = ErrorFlag;
			}

			//Go get the data from the xml
			try
			{
				var doc = XDocument.Load(XmlReader.Create(new StringReader(input), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
				var pairedList = doc.Descendants("item").Select(pairedDevice => new BluetoothModel
			{
				BluetoothDeviceName = pairedDevice.Descendants()
					.First(node => node.Attributes().Any(nodeAtt => nodeAtt.Value == "bluetoothdevicename"))
					.Value,
				BluetoothMacAddress = pairedDevice.Descendants()
					.First(node => node.Attributes().Any(nodeAtt => nodeAtt.Value == "bluetoothmacaddress"))
					.Value
			});
				paired = pairedList.ToList();
			}
			catch (Exception ex) when (ex is XmlException || ex is InvalidOperationException)
			{
				Logger.ErrorFormat("Error parsing the xml - {0} ex - {1}", input, ex);
				paired = new List<BluetoothModel>();
				return Tuple.Create(false, false);
			}
			return Tuple.Create(fsapiResult == SuccessFlag, input.Contains("listend"));
		}

		bool ParseAsBool(string boolValue)
		{
			// Accepts "0" and "1", and through bool.TryParse "true" or "false" in any case;
			// anything else, including null, gives false.
			if (string.IsNullOrEmpty(boolValue))
			{
				return false;
			}

			//Better parsing because they changed strings for reasons
			switch (boolValue)
			{
				case "0":
					return false;
				case "1":
					return true;
				default:
					bool boolResult;
					if (bool.TryParse(boolValue, out boolResult))
					{
						return boolResult;
					}
					break;
			}
			return false;
		}

		string ParseHexStringForSsid(string hexString)
		{
			if (string.IsNullOrEmpty(hexString))
			{
				return "";
			}
			// Odd-length input drops its last character, and any pair that is not hex returns "";
			// "4142" gives "AB".
			var byteStuff = new byte[hexString.Length / 2];

			try
			{
				for (var i = 0; i < byteStuff.Length; i++)
				{
					byteStuff[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
				}
			}
			catch (Exception)
			{
				return "";
			}
			var ssid = "";
			try
			{
				// ISO-8859-1 is tried only when UTF-8 decoding throws; if both throw, "" is
				// returned.
				ssid = Encoding.UTF8.GetString(byteStuff);
			}
			catch (Exception)
			{
				//Ssid was incorrectly encoded, lets try yet again to get it parsed
				Logger.Warn("Ssid was not UTF8, trying ISO-8859-1");
				try
				{
					ssid = Encoding.GetEncoding("ISO-8859-1").GetString(byteStuff);
				}
				catch (Exception e)
				{
					Logger.ErrorFormat("Failure to convert from hex ssid - {0} ex - {1}", hexString, e);
				}
			}
			return ssid;

		}

		byte[] StringToByteArray(string hex)
		{
			// Takes two hex digits at each even index, so "0A1B" gives {0x0A, 0x1B}; the input is
			// expected to have an even length.
			return Enumerable.Range(0, hex.Length)
							 .Where(x => x % 2 == 0)
							 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
							 .ToArray();
		}

		uint StringToIp(string ipString)
		{
			if (string.IsNullOrEmpty(ipString))
			{
				return 0;
			}
			uint ip = 0;
			var ipOctets = ipString.Split('.');
			// Returns 0 for empty input, for a count other than four octets, or for any octet
			// above 255; a non-numeric octet makes uint.Parse throw.
			if (ipOctets.Length == 4 && uint.Parse(ipOctets[0]) <= 255 && uint.Parse(ipOctets[1]) <= 255 && uint.Parse(ipOctets[2]) <= 255 && uint.Parse(ipOctets[3]) <= 255)
			{
				ip = uint.Parse(ipOctets[0]) * 16777216 + uint.Parse(ipOctets[1]) * 65536 + uint.Parse(ipOctets[2]) * 256 + uint.Parse(ipOctets[3]);
			}
			return ip;
		}

		string IpToString(string ip)
		{
			if (string.IsNullOrEmpty(ip))
			{
				return "";
			}

			var parts = BitConverter.GetBytes(Convert.ToUInt32(ip));
			Array.Reverse(parts);

			return string.Join(".", parts);
		}

		#endregion
	}
}
