/*
 * Converts images between System.Drawing and WPF. The Image overload copies into a temporary
 * Bitmap and hands it to the Bitmap overload, which converts through a GDI bitmap handle.
 * ToSystemDrawing goes the other way: it encodes the WPF image to PNG in memory and decodes that
 * into a new Bitmap.
 */
namespace EvviLio.ClassExtentions {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    static class ImageExtentions {
        public static BitmapSource ToBitmapSource(this Image source) {
            // The temporary Bitmap is disposed as soon as the conversion returns.
            using (var bitmap = new Bitmap(source))
                return bitmap.ToBitmapSource();
        }
        public static BitmapSource ToBitmapSource(this Bitmap source) {
            BitmapSource bs = null;
            // GetHbitmap allocates a GDI object that the caller owns, so it must be deleted after
            // the conversion.
            var ip = source.GetHbitmap();
            try {
                bs = Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Win32Exception) {
                // A failed conversion yields null rather than an exception, so callers have to
                // check the result.
                bs = null;
            }
            finally {
                // Deleting the handle in finally frees it whether or not the conversion succeeded.
                NativeMethods.DeleteObject(ip);
            }
            return bs;
        }

        public static Image ToSystemDrawing(this ImageSource image) {
            using (MemoryStream ms = new MemoryStream()) {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image as BitmapSource));
                encoder.Save(ms);
                ms.Flush();
                // The returned Image is copied from the stream while it is still open.
                using (Image streamImage = Image.FromStream(ms))
                    return new Bitmap(streamImage);
            }
        }
    }
}
