using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Logger.Core;

namespace EvviLio.Classes.Controller
{
    /// <summary>
    /// Asks Windows, through netsh, about its firewall.
    /// </summary>
    static class NetshController
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// True when network discovery lets speakers be found: an inbound rule of the firewall's
        /// "Network Discovery" group for SSDP or UPnP is enabled. netsh writes in the language of
        /// Windows; the rule names and labels are those of an English system. False when netsh
        /// cannot be run or lists no such enabled rule.
        /// </summary>
        public static bool CheckForUpnpEnabled()
        {
            string output;
            try
            {
                var startInfo = new ProcessStartInfo("netsh", "advfirewall firewall show rule group=\"Network Discovery\" dir=in")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (Process netsh = Process.Start(startInfo))
                {
                    output = netsh.StandardOutput.ReadToEnd();
                    netsh.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return false;
            }

            // Each rule is a block of "Label:   value" lines that starts with its "Rule Name:".
            string ruleName = string.Empty;
            using (var reader = new StringReader(output))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int colon = line.IndexOf(':');
                    if (colon < 0)
                    {
                        continue;
                    }
                    string label = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();

                    if (label.Equals("Rule Name", StringComparison.OrdinalIgnoreCase))
                    {
                        ruleName = value;
                    }
                    else if (label.Equals("Enabled", StringComparison.OrdinalIgnoreCase) && value.Equals("Yes", StringComparison.OrdinalIgnoreCase) &&
                             (ruleName.IndexOf("SSDP", StringComparison.OrdinalIgnoreCase) >= 0 || ruleName.IndexOf("UPnP", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        _log.InfoFormat("CheckForUpnpEnabled:: {0} is enabled", ruleName);
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
