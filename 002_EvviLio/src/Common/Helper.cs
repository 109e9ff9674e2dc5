using System;
using System.Threading;
using System.Text;
using System.Windows.Media;

using System.Windows.Media.Effects;
using EvviLio.Classes;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;

namespace EvviLio.Common {
    static class Helper {
        /// <summary>This will find out if the App is currently running.
        /// Set up two system wide events, if we can't set one up then we're already running an instance of the app
        /// We also check to see if the Install and the App are stepping on each other
        /// if one or the other has been opened the APP will not open
        /// </summary>
        private static EventWaitHandle _sEvent;
        private static EventWaitHandle _sEventInstall;
        /// <summary>
        /// Creating a named event that already exists means another instance of the app or the
        /// installer holds it, and the process exits at once. The handles are kept in static fields
        /// so they stay alive for the life of the process.
        /// </summary>
        public static void CurrentlyRunning() {
            bool createdNew;

           _sEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "bwcontrol#startup", out createdNew);
           if (!createdNew) {
               Environment.Exit(0);
           }
           // The installer event is checked second, so a running app instance exits before this
           // handle is ever created.
           _sEventInstall = new EventWaitHandle(false, EventResetMode.ManualReset, "bwcontrolinstaller#startup", out createdNew);

           if (!createdNew) {
               Environment.Exit(0);
           }
        }

        /// <summary>
        /// Errors from launching the URL are shown to the user rather than thrown.
        /// </summary>
        public static void StartBrowser(string url) {
            try {
                System.Diagnostics.Process.Start(url);
            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Determine the largest font able to fit text will resize itself
        /// Note: Only works as long as it's length is determined by the text within it
        /// </summary>
        /// <param name="inputControl"></param>
        /// <param name="fontName"></param>
        /// <param name="baseSize"></param>
        /// <param name="minSize"></param>
        /// <returns></returns>
        public static double ResizeText (TextBlock inputControl, string fontName, int baseSize, int minSize = 8) {
            // Measures with GDI at the base size, then shrinks the font one point per pass while
            // the text is wider than the control.
            var textSize = System.Windows.Forms.TextRenderer.MeasureText(inputControl.Text, new Font(fontName, baseSize));
            var newBaseSize = (float)baseSize;

            while (inputControl.Width < textSize.Width) {
                textSize = System.Windows.Forms.TextRenderer.MeasureText(inputControl.Text, new Font(fontName, newBaseSize - 1));
                // The control's FontSize drops together with the measured size, so it must start
                // at baseSize for the two to match; the loop stops once FontSize falls below
                // minSize, so it can end one point under it.
                inputControl.FontSize--;

                if (inputControl.FontSize < minSize) {
                    break;
                }
                newBaseSize--;
            }
            return inputControl.FontSize;
        }

        /// <summary>
        /// Creates a tinted (colourized) version of a Bitmap.
        /// </summary>
        /// <param name="bmpSource">The Bitmap source.</param>
        /// <param name="red">The red tint - 0.0f .. 1.0f</param>
        /// <param name="green">The green tint - 0.0f .. 1.0f</param>
        /// <param name="blue">The blue tint - 0.0f .. 1.0f</param>
        /// <param name="alpha">The multiplier for the alpha channel - 0.0f .. 1.0f</param>
        /// <returns>A new, tinted version of the source Bitmap with its alpha channel multiplied.</returns>
        /// <remarks>The source Bitmap is unaffected.</remarks>
        public static System.Drawing.Bitmap TintImage(System.Drawing.Bitmap bmpSource, float red, float green, float blue, float alpha = 0.85f) {
            System.Drawing.Bitmap bmpTinted = null;

            using (System.Drawing.Bitmap bmpNew = new System.Drawing.Bitmap(bmpSource)) {
                int width = bmpNew.Width;
                int height = bmpNew.Height;
                bmpTinted = new System.Drawing.Bitmap(width, height);

                System.Drawing.Imaging.ColorMatrix cm = null;
                // Diagonal matrix that scales each channel by its factor; for example, red 0.5
                // turns a red of 200 into 100, and alpha 0.85 turns full opacity (255) into about
                // 217.
                cm = new System.Drawing.Imaging.ColorMatrix(new float[][]
                {
                    new float[] { red, 0.0f,   0.0f,   0.0f,   0.0f },
                    new float[] { 0.0f, green, 0.0f,   0.0f,   0.0f },
                    new float[] { 0.0f, 0.0f,  blue,   0.0f,   0.0f },
                    new float[] { 0.0f, 0.0f,  0.0f,   alpha,  0.0f },
                    new float[] { 0.0f, 0.0f,  0.0f,   0.0f,   0.0f }
                });

                using (System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes()) {
                    ia.SetColorMatrix(cm);

                    using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(bmpTinted)) {
                        gr.DrawImage(bmpNew, new System.Drawing.Rectangle(0, 0, width, height),
                                          0, 0, width, height, System.Drawing.GraphicsUnit.Pixel, ia);
                    }
                }
            }

            return bmpTinted;
        }

        /// <summary>
        /// Takes a string of hex values and converts it to an array of bytes
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static byte[] StringToByteArray(string value) {
            // Spaces and dashes are stripped first, so "0A-1B 2C" and "0A1B2C" both give three
            // bytes.
            value = value.Replace(" ", "").Replace("-", "");

            if ((value.Length % 2) == 1) {
                // An odd count of hex digits cannot be split into pairs and is rejected before any
                // conversion.
                throw new InvalidCastException("Odd string length when even string length is required.");
            }

            var byteArrayLength = value.Length/2;
            var byteArray = new byte[byteArrayLength];

            for (var i = 0; i < byteArrayLength; i++) {
                // Each pair of digits is parsed as base 16; a non-hex pair makes Convert.ToByte
                // throw a FormatException.
                byteArray[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
            }

            return byteArray;
        }

        /// <summary>
        /// Determine what encoding will work with a HEX string - We can only support UTF8 or ASCII
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Encoding GetEncodingUsed(string value) {
            //If Empty then return UTF-8
            if (string.IsNullOrEmpty(value)) return Encoding.UTF8;

            // Steps through the high digit of each byte and checks that it follows the UTF-8
            // shape: a lead byte C2 to DF needs one continuation byte, a lead byte starting with E
            // needs two, one from F0 to F4 needs three, and each continuation must start with 8, 9,
            // A or B. Only uppercase hex is recognised.
            var charArray = value.ToCharArray();
            var extraOctetCount = 0;
            for (int i = 0, len = value.Length; i < len; i += 2) {
                if (extraOctetCount > 0) {
                    if (charArray[i] == '8' || charArray[i] == '9' || charArray[i] == 'A' || charArray[i] == 'B') {
                        extraOctetCount--;
                        continue;
                    } 
                    return Encoding.GetEncoding("Windows-1252");
                    
                } 
                if (charArray[i] < '0' || charArray[i] > '7') {
                    // Lead bytes C0 and C1 are excluded, so they fall through to Windows-1252.
                    if (charArray[i] == 'C' && (charArray[i+1] != '0' && charArray[i+1] != '1') || charArray[i] == 'D') {
                        extraOctetCount = 1;
                        continue;
                    }
                    if (charArray[i] == 'E') {
                        extraOctetCount = 2;
                        continue;
                    } 
                    if (charArray[i] == 'F' && charArray[i+1] >= '0' && charArray[i+1] <= '4') {
                        extraOctetCount = 3;
                        continue;
                    }
                    // Any other high digit, such as a lead byte F5 to FF, or a broken sequence
                    // makes the whole string count as Windows-1252.
                    return Encoding.GetEncoding("Windows-1252");
                }
            }
            // A string of plain ASCII bytes also ends here as UTF-8.
            return Encoding.UTF8;
        }
    }
}
