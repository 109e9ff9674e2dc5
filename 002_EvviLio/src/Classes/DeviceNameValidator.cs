/*
 * Checks a proposed device name against the speaker device's own character rules. At the first
 * character it rejects, it shows an error dialog naming that character and returns false. For one
 * device kind it also rejects long names.
 */
using System.Windows;
using RenviNix.Interfaces;
using EvviLio.ClassExtentions;
using EvviLio.Interfaces;
using EvviLio.Resources;

namespace EvviLio.Classes
{
    class DeviceNameValidator : IValidator
    {
        private ISpeakerDevice m_speakerDevice;
        private string completeBoxType;

        public DeviceNameValidator(ISpeakerDevice speakerDevice, string boxType)
        {
            m_speakerDevice = speakerDevice;
            completeBoxType = boxType;
        }

        public bool IsValid(string text)
        {
            foreach (char c in text.ToCharArray())
            {
                if (!m_speakerDevice.AllowedForDeviceName(c))
                {
                    // Only the message differs: a box type of "password" picks the password
                    // wording, and any other value picks the device-name wording.
                    if (completeBoxType == "password")
                    {
                        Common.Enums.ErrorMessageButtons result = App.Instance.BWSetup.LoadErrorMessageBox(MainResource.SET_027_01, string.Format(MainResource.SET_028_01, c), MainResource.CTA_012);
                    }
                    else
                    {
                        Common.Enums.ErrorMessageButtons result = App.Instance.BWSetup.LoadErrorMessageBox(MainResource.SET_027_01, string.Format(MainResource.SET_027_02, c), MainResource.CTA_012);
                    }
                    return false;
                }
            }
            // Runs only after every character passes, so this rejection shows no dialog: a
            // 64-character name fails, 63 passes, and empty text returns true.
            if (m_speakerDevice.IsZD2B())
                if (text.Length >= 64) return false;
            return true;
        }
    }
}
