/*
 * Static helpers with no shared state beyond the class logger, so each can be called alone and in
 * any order. They cover: an in-place sort-and-dedupe for lists; a form-style URL encoder and
 * decoder built on Regex.Replace with match evaluators; a parser that splits a Wi-Fi description
 * into SSID, authentication and encryption; a UTF-8 validity check on hex-written bytes; a speaker
 * comparison that logs both sides; a control-character filter for XML text; and a hex-string to
 * byte-array converter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Logger.Core;
using System.Text.RegularExpressions;
using System.Globalization;
using RenviNix.Interfaces;

namespace RenviNix.Utils
{
    static class Helpers
    {
        private static readonly ILog _log = LogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType
        );

        /// <summary>
        /// Sorts with the default comparer, so T must be comparable or Sort throws, then walks
        /// adjacent pairs. For example [3, 1, 3, 2] sorts to [1, 2, 3, 3] and ends as [1, 2, 3].
        /// The caller's list is changed in place and its original order is lost.
        /// </summary>
        static internal void RemoveDuplicates<T>(List<T> originalList)
        {
            originalList.Sort();

            int i = 0;
            while (i < originalList.Count - 1)
            {
                // Duplicates are next to each other, so if they are
                // we remove the latter one
                if (originalList[i].Equals(originalList[i + 1]))
                {
                    // RemoveAt(i) drops the first of the equal pair and i stays put, so the
                    // shifted element is compared with its new neighbour; a run of three equal
                    // items shrinks one at a time.
                    originalList.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Every character outside 0-9, a-z, A-Z and the listed punctuation is handed to
        /// EncodeEvaluator, so "a b/c" becomes "a+b%2Fc".
        /// </summary>
        static internal string URLEncode(string str)
        {
            string validRange = string.Format("0-9a-zA-Z{0}", Regex.Escape("-_.!~*'()"));
            string invalid = string.Format("[^{0}]", validRange);
            
            return System.Text.RegularExpressions.Regex.Replace(str, invalid, new MatchEvaluator(EncodeEvaluator));
        }

        static internal string EncodeEvaluator(Match match)
        {
            // A space becomes "+", anything up to 0xFF becomes "%" plus its code in hex, e.g. '/'
            // gives "%2F"; higher characters become their UTF-8 bytes, e.g. '€' gives "%E2%82%AC".
            if (match.Value != " " && Convert.ToInt32(match.Value[0]) > 0xFF)
                return "%" + BitConverter.ToString(Encoding.UTF8.GetBytes(match.Value)).Replace("-", "%");
            return match.Value == " " ? "+" : string.Format("%{0:X2}", Convert.ToInt32(match.Value[0]));
        }

        /// <summary>
        /// Turns one "%XX" match into the single character whose code is the hex value after the
        /// percent sign, e.g. "%2F" gives "/".
        /// </summary>
        static internal string DecodeEvaluator(Match match)
        {
            return Convert.ToChar(int.Parse(match.Value.Substring(1), NumberStyles.HexNumber)).ToString();
        }

        /// <summary>
        /// '+' is turned into a space before unescaping, so a literal plus has to arrive as "%2B".
        /// Each escape becomes one character of that code, so "%E2%82%AC" yields three characters.
        /// </summary>
        static internal string Decode(string str)
        {
            return Regex.Replace(str.Replace('+', ' '), "%[0-9a-zA-Z][0-9a-zA-Z]", new MatchEvaluator(DecodeEvaluator));
        }

        /// <summary>
        /// Splits text shaped like "SSID(AUTH ENC)". Tracing "MyNet(WPA2PSK AES)": the last '(' is
        /// at 5, so SSID is "MyNet"; the space at 13 ends authentication "WPA2PSK"; encryption runs
        /// from 14 to the ')' at 17, giving "AES". LastIndexOf lets an SSID contain '(' itself.
        /// </summary>
        static internal void ParseWiFiDetail(string wifiDetail, out string SSID, out string authenticationMode, out string encryptionMode)
        {
            // The SSID will be at the start, until the string "(" is encountered
            int Pos = wifiDetail.LastIndexOf('(');
            // When "::0x" occurs, the last '(' opens a trailing group, so the search restarts in
            // the text before it and the earlier '(' becomes the SSID boundary.
            if (wifiDetail.Contains("::0x"))
            {
                Pos = wifiDetail.Substring(0, Pos - 1).LastIndexOf('(');
            }
            SSID = wifiDetail.Substring(0, Pos);

            // Then the next string is of form Authentication Mode W Encryption Mode
            int endOfAM = wifiDetail.IndexOf(' ', Pos);

            // With no space after the '(', the group holds one word used for both modes:
            // "Net(OPEN)" gives "OPEN" twice.
            if (endOfAM == -1)
            {
                endOfAM = wifiDetail.IndexOf(')', Pos);
                authenticationMode = wifiDetail.Substring(Pos + 1, endOfAM - Pos - 1);
                encryptionMode = authenticationMode;
                return;
            }

            authenticationMode = wifiDetail.Substring(Pos + 1, endOfAM - Pos - 1);

            Pos = endOfAM + 1;
            // Last string end in a )
            int endOfStr = wifiDetail.IndexOf(')', Pos);

            encryptionMode = wifiDetail.Substring(Pos, endOfStr - Pos);
        }

        /// <summary>
        /// Takes bytes written as hex pairs and checks them against UTF-8 lead and continuation
        /// rules, returning UTF-8 unless a rule breaks and Windows-1252 at the first break. Hex
        /// letters are matched in upper case. "41C3A9" passes: 41 is ASCII, C3 asks for one
        /// continuation, A9 supplies it. "41E941" fails because 41 cannot continue E9.
        /// </summary>
        static internal Encoding GetEncodingUsed(string newEncodingString)
        {
            char[] charArray = newEncodingString.ToCharArray();
            int extraOctetCount = 0;

            for (int i = 0, len = newEncodingString.Length; i < len; i += 2)
            {
                // A pending count means this byte must be a continuation, 80 to BF, whose first
                // hex digit is 8, 9, A or B.
                if (extraOctetCount > 0)
                {
                    if ((charArray[i] == '8') || (charArray[i] == '9') || (charArray[i] == 'A') || (charArray[i] == 'B'))
                    {
                        extraOctetCount--;
                    }
                    else
                    {
                        // Shifts 2, 3, 4, 5, 6, and 7 in trail bits indicate illegal range.
                        return Encoding.GetEncoding("Windows-1252");
                    }
                }
                else
                {
                    // 00 - 7F
                    if ((charArray[i] < '0') || (charArray[i] > '7'))
                    {
                        // C2 - DF
                        // C0 and C1 are not allowed
                        if ((charArray[i] == 'C') && (charArray[i + 1] != '0') && (charArray[i + 1] != '1') || (charArray[i] == 'D'))
                        {
                            extraOctetCount = 1;
                        }
                        // E0 - EF
                        else if (charArray[i] == 'E')
                        {
                            extraOctetCount = 2;
                        }
                        // F0 - F4
                        // F5-FF is not allowed
                        else if ((charArray[i] == 'F') && (charArray[i + 1] >= '0') && (charArray[i + 1] <= '4'))
                        {
                            extraOctetCount = 3;
                        }
                        else
                        {
                            // Any lead nibble 8 to B, or a lead byte F5 to FF, without a pending
                            // continuation ends up here.
                            return Encoding.GetEncoding("Windows-1252");
                        }
                    }
                }
            }
            return Encoding.UTF8;
        }

        // Check if 'Speaker1' is the same speaker as 'Speaker2'
        public static bool CheckForEqualSpeaker(ISpeakerDevice speaker1, ISpeakerDevice speaker2)
        {
            // A missing UpnpDevice on either side is logged as an error and counts as equal,
            // returning true.
            if (speaker1.UpnpDevice == null || speaker2.UpnpDevice == null)
            {
                _log.Error("Speaker1 || Speaker2 UpnpDevice is NULL");
                return true;
            }

            _log.Info("Detecting if the device has changed: OLD : NEW");
            // speaker2 fills the OLD column and speaker1 the NEW column on each line.
            _log.InfoFormat("FName: {0} : {1}", speaker2.UpnpDevice.FriendlyName, speaker1.UpnpDevice.FriendlyName);
            _log.InfoFormat("Name:  {0} : {1}", speaker2.Name, speaker1.Name);
            _log.InfoFormat("SSID:  {0} : {1}", speaker2.SSID, speaker1.SSID);
            _log.InfoFormat("Mac :  {0} : {1}", speaker2.MacAddress, speaker1.MacAddress);
            _log.InfoFormat("Equals {0}", speaker2.UpnpDevice.Equals(speaker1.UpnpDevice));

            bool equalValue = true;

            // The result is false only when both the speaker Equals and the UpnpDevice Equals
            // fail; either match keeps it true.
            if (speaker2.Equals(speaker1) == false && speaker2.UpnpDevice.Equals(speaker1.UpnpDevice) == false)
            {
                equalValue = false;
            }

            _log.InfoFormat("Return Value : {0}", equalValue);
            return (equalValue);
        }

        /// <summary>
        /// Null or empty input gives null. Only characters from 32 up plus tab, LF and CR are kept.
        /// </summary>
        public static string FixCorruptXml(string input)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            var builder = new StringBuilder();

            foreach (var c in input)
            {
                if (c > 31 || c == '\t' || c == '\n' || c == '\r')
                    builder.Append(c);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Strips spaces and hyphens, then reads each two-character pair as hex, so "0A-1B 2C"
        /// gives {0x0A, 0x1B, 0x2C}. An odd count of remaining characters throws
        /// InvalidCastException, and a non-hex pair makes Convert.ToByte throw FormatException.
        /// </summary>
        public static byte[] StringToByteArray(string value)
        {
            // An empty string is only logged; it then yields an empty array.
            if (string.IsNullOrEmpty(value))
            {
                _log.Error("StringToByteArray:: String is null or empty"); 
            }

            value = value.Replace(" ", "").Replace("-", "");

            if (value.Length % 2 == 1)
                throw new InvalidCastException("Odd string length when even string length is required.");

            int arrayLength = value.Length / 2;
            byte[] intArray = new byte[arrayLength];

            for (int i = 0; i < arrayLength; i++)
            {
                intArray[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            }

            return intArray;
        }

    }
}
