/*
 * Converts GDI+ bitmaps in place and places images from a packed file onto PDF pages. Each
 * conversion takes the bitmap by ref, builds a new bitmap, disposes the one passed in and stores
 * the new one in the caller's variable, so callers must not keep other references to the old
 * object. The three 1-bit converters follow one path: lock the source and a new 1bpp image, copy
 * the source pixels to a managed array, set a bit for each pixel darker than the threshold, then
 * copy the bit array back. AddImagesFromFile decodes each stored image, optionally passes it
 * through AddAlphaChannel, and adds it to the listed pages of the document.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using WebSupergoo.ABCpdf12;

namespace PelleRo.ImageProc
{
    public static class ImageProcessing
    {
        /// <summary>
        /// Turns light areas transparent: each pixel's alpha becomes 255 minus its smallest
        /// channel, so white ends fully transparent and black stays opaque, and the colour channels
        /// are adjusted for the white that was removed.
        /// </summary>
        public static void AddAlphaChannel(ref Bitmap source)
        {
            var rect = new Rectangle(0, 0, source.Width, source.Height);
            var tmp = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            var graphics = Graphics.FromImage(tmp);
            // Drawing into a fresh 32bppArgb bitmap gives a fixed four-bytes-per-pixel layout,
            // which the loop below relies on whatever the source format was.
            graphics.DrawImage(source, rect, 0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
            graphics.Dispose();
            // The source resolution is copied only when both values are positive; otherwise the
            // new bitmap keeps its default.
            if (source.HorizontalResolution > 0 && source.VerticalResolution > 0)
                tmp.SetResolution(source.HorizontalResolution, source.VerticalResolution);

            var data = tmp.LockBits(rect, ImageLockMode.ReadWrite, tmp.PixelFormat);
            // At 32 bits per pixel each row is exactly width times four bytes, so stepping by four
            // across the whole buffer visits every pixel with no padding between rows.
            var bytes = Math.Abs(data.Stride) * tmp.Height;
            var rgb = new byte[bytes];
            Marshal.Copy(data.Scan0, rgb, 0, bytes);

            for (int c = 0; c < bytes; c += 4)
            {
                // Memory order is B, G, R, A, hence the reversed offsets.
                int r = rgb[c + 2];
                int g = rgb[c + 1];
                int b = rgb[c];
                int m = Math.Min(Math.Min(r, g), b);
                int a = 255 - m;
                // Integer maths, evaluated as (m * (a - (r - m))) / a. Example: r=255, g=128,
                // b=128 gives m=128, a=127; red stays 255, green and blue become 128 - 128 = 0,
                // alpha 127. White gives a=0, so the division is skipped and only alpha is set, to
                // 0.
                if (a > 0)
                {
                    rgb[c + 2] = (byte)(r - m * (a - (r - m)) / a);
                    rgb[c + 1] = (byte)(g - m * (a - (g - m)) / a);
                    rgb[c] = (byte)(b - m * (a - (b - m)) / a);
                }
                rgb[c + 3] = (byte)a;
            }

            // Copy the RGB values back to the bitmap
            Marshal.Copy(rgb, 0, data.Scan0, bytes);
            // Unlock the bits.
            tmp.UnlockBits(data);
            source.Dispose();
            source = tmp;
        }

        /// <summary>
        /// Threshold is a percentage of full brightness; pixels below it become black (palette
        /// index 1) and the rest white.
        /// </summary>
        public static void Convert24BitTo1Bit(ref Bitmap source, int Threshold)
        {
            // Scales the threshold to the units of Lum below, whose weights sum to 10000, so full
            // white is 255 * 10000 = 2,550,000. With Threshold 50 the limit is 1,275,000: grey 127
            // (1,270,000) turns black and grey 128 (1,280,000) stays white.
            Int64 Luminance = (Int64)Threshold * (Int64)255 * (Int64)100;
            var rect = new Rectangle(0, 0, source.Width, source.Height);
            var pal = new Bitmap(source.Width, source.Height, PixelFormat.Format1bppIndexed);
            var palette = pal.Palette;

            // Index 0 is white and index 1 black, so the zero-filled output array starts as an
            // all-white image and only dark pixels need a bit.
            palette.Entries[0] = Color.FromArgb(255, 255, 255, 255);
            palette.Entries[1] = Color.FromArgb(255, 0, 0, 0);

            pal.Palette = palette;

            // Locking as 24bppRgb makes GDI+ deliver three bytes per pixel whatever the stored
            // format.
            var data = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var data1 = pal.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);

            int bytes = Math.Abs(data.Stride) * source.Height;
            byte[] rgb = new byte[bytes];
            int bytes1 = Math.Abs(data1.Stride) * pal.Height;
            byte[] rgb1 = new byte[bytes1];

            Marshal.Copy(data.Scan0, rgb, 0, bytes);

            for (int y = 0; y < source.Height; y++)
            {
                // Rows start at y * Stride because rows are padded; idx then steps three bytes per
                // pixel while the output uses one bit per pixel.
                int idx = y * data.Stride;
                int idx1 = y * data1.Stride;
                for (int x = 0; x < source.Width; x++)
                {
                    // rgb[0] = B, rgb[1] = G, rgb[2] = R
                    int Lum = (rgb[idx + 2] * 2126 + rgb[idx + 1] * 7152 + rgb[idx] * 722);
                    if (Lum < Luminance)
                    {
                        // Bit 7 of each byte is the leftmost pixel: x = 10 sets byte 1 with mask 1
                        // << 5.
                        rgb1[idx1 + x / 8] |= (byte)(1 << (7 - (x % 8)));
                    }
                    idx += 3;
                }
            }

            Marshal.Copy(rgb1, 0, data1.Scan0, bytes1);

            source.UnlockBits(data);
            pal.UnlockBits(data1);
            source.Dispose();
            source = pal;
        }

        /// <summary>
        /// Same output as Convert24BitTo1Bit, but brightness is computed from linearised sRGB
        /// channels and converted back to an sRGB value of 0 to 255 before comparing.
        /// </summary>
        public static void Convert24BitTo1BitEx(ref Bitmap source, int Threshold)
        {
            var rect = new Rectangle(0, 0, source.Width, source.Height);
            var pal = new Bitmap(source.Width, source.Height, PixelFormat.Format1bppIndexed);
            // The limit is in 0..255 units and kept fractional: Threshold 50 gives 127.5, so a
            // rounded grey of 127 becomes black and 128 stays white.
            double Luminance = (((double)Threshold * (double)255) / (double)100);
            var palette = pal.Palette;

            palette.Entries[0] = Color.FromArgb(255, 255, 255, 255);
            palette.Entries[1] = Color.FromArgb(255, 0, 0, 0);
            pal.Palette = palette;

            var data = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var data1 = pal.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);

            int bytes = Math.Abs(data.Stride) * source.Height;
            byte[] rgb = new byte[bytes];
            int bytes1 = Math.Abs(data1.Stride) * pal.Height;
            byte[] rgb1 = new byte[bytes1];

            Marshal.Copy(data.Scan0, rgb, 0, bytes);

            for (int y = 0; y < source.Height; y++)
            {
                int idx = y * data.Stride;
                int idx1 = y * data1.Stride;
                for (int x = 0; x < source.Width; x++)
                {
                    double R = ApproximateSRGB_To_Linear((double)rgb[idx + 2] / (double)255);
                    double G = ApproximateSRGB_To_Linear((double)rgb[idx + 1] / (double)255);
                    double B = ApproximateSRGB_To_Linear((double)rgb[idx + 0]  / (double)255);
                    // For a neutral grey the round trip returns the input because the weights sum
                    // to 1; coloured pixels are weighted in linear light and then converted back.
                    Double Y = ApproximateLinear_To_SRGB(0.2126 * R + 0.7152 * G + 0.0722 * B) * (double)255;
                    Y = Math.Round(Y);
                    if (Y < Luminance)
                    {
                        rgb1[idx1 + x / 8] |= (byte)(1 << (7 - (x % 8)));
                    }
                    idx += 3;
                }
            }

            Marshal.Copy(rgb1, 0, data1.Scan0, bytes1);

            source.UnlockBits(data);
            pal.UnlockBits(data1);
            source.Dispose();
            source = pal;
        }

        /// <summary>
        /// sRGB decoding of a 0..1 value: a linear segment below 0.04045, a 2.4 power curve above.
        /// </summary>
        private static double ApproximateSRGB_To_Linear(double x)
        {
            if (x < 0.04045)
                return x / 12.92;

            return Math.Pow((x + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// Inverse of ApproximateSRGB_To_Linear, mapping linear light 0..1 back onto the sRGB
        /// curve.
        /// </summary>
        private static double ApproximateLinear_To_SRGB(double y)
        {
            if (y <= 0.0031308)
                return 12.92 * y;

            return 1.055 * Math.Pow(y, 1.0 / 2.4) - 0.055;
        }

        /// <summary>
        /// The source bytes are palette indices and are compared directly with the threshold
        /// without reading the source palette, so the result follows the index values rather than
        /// the palette colours.
        /// </summary>
        public static void Convert8BitTo1Bit(ref Bitmap source, int Threshold)
        {
            var rect = new Rectangle(0, 0, source.Width, source.Height);
            var pal = new Bitmap(source.Width, source.Height, PixelFormat.Format1bppIndexed);
            // Integer division truncates: Threshold 50 gives 12750 / 100 = 127, so indices 0 to
            // 126 become black.
            Int64 Luminance = ((Int64)Threshold * (Int64)255) / (Int64)100;
            var palette = pal.Palette;

            palette.Entries[0] = Color.FromArgb(255, 255, 255, 255);
            palette.Entries[1] = Color.FromArgb(255, 0, 0, 0);
            pal.Palette = palette;

            var data = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            var data1 = pal.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);

            int bytes = Math.Abs(data.Stride) * source.Height;
            byte[] rgb = new byte[bytes];
            int bytes1 = Math.Abs(data1.Stride) * pal.Height;
            byte[] rgb1 = new byte[bytes1];

            Marshal.Copy(data.Scan0, rgb, 0, bytes);

            for (int y = 0; y < source.Height; y++)
            {
                int idx = y * data.Stride;
                int idx1 = y * data1.Stride;
                for (int x = 0; x < source.Width; x++)
                {
                    // One byte per pixel, so the pixel sits at the row start plus x.
                    if (rgb[idx + x] < Luminance)
                    {
                        rgb1[idx1 + x / 8] |= (byte)(1 << (7 - (x % 8)));
                    }
                }
            }

            Marshal.Copy(rgb1, 0, data1.Scan0, bytes1);

            source.UnlockBits(data);
            pal.UnlockBits(data1);
            source.Dispose();
            source = pal;
        }   

        /// <summary>
        /// Returns false if the file cannot be read or a record's lengths run past the data;
        /// otherwise true, even when single images failed to decode.
        /// </summary>
        public static bool AddImagesFromFile(Doc doc, String file)
        {
            try
            {
                byte[] data;

                try
                {
                    data = File.ReadAllBytes(file);
                }
                catch
                {
                    return false;
                }

                int x = 0;
                // Each record is an 8-byte header of two unsigned 32-bit lengths in the machine's
                // byte order (text length, then image length), followed by the text and the image
                // bytes. Reading stops when fewer than 8 bytes remain.
                while ((x + 8) <= data.Length)
                {
                    int dlen = (int)BitConverter.ToUInt32(data, x);
                    int ilen = (int)BitConverter.ToUInt32(data, x + 4);
                    x += 8;
                    string imgdata = Encoding.Default.GetString(data, x, dlen);
                    x += dlen;
                    // The text holds pipe-separated values: page list, image type, left, top,
                    // right, bottom and alpha flag; a record with fewer than seven values ends all
                    // further reading.
                    string[] imgvals = imgdata.Split(new char[] { '|' });
                    if (imgvals.Length < 7)
                    {
                        break;
                    }

                    string pagenos = imgvals[0];
                    bool jpeg = (imgvals[1] == "jpeg");
                    double left;
                    double top;
                    double right;
                    double bottom;

                    // Values that fail to parse stay 0.
                    double.TryParse(imgvals[2], out left);
                    double.TryParse(imgvals[3], out top);
                    double.TryParse(imgvals[4], out right);
                    double.TryParse(imgvals[5], out bottom);
                    bool alpha = (imgvals[6] == "1");

                    // The stream reads the image out of the file buffer at offset x.
                    var ms = new MemoryStream(data, x, ilen);
                    x += ilen;

                    try
                    {
                        Bitmap img = new Bitmap(ms);
                        if (alpha) AddAlphaChannel(ref img);
                        // Pages are a comma list; entries that do not parse or fall outside
                        // 1..PageCount are skipped, and a repeated number places the image again.
                        string[] pages = pagenos.Split(new char[] { ',' });
                        foreach (string p in pages)
                        {
                            int p1;
                            int.TryParse(p, out p1);
                            if (p1 > 0 && p1 <= doc.PageCount)
                            {
                                doc.PageNumber = p1;
                                // Positions are in hundredths of a point, measured from the top; y
                                // is flipped to the PDF bottom-up system and right and bottom
                                // serve as width and height. Example: top 1000, bottom 5000 on an
                                // 842-point page gives y = 842 - 60 = 782 and height 50.
                                doc.Rect.SetRect(left / 100, doc.MediaBox.Height - ((top + bottom) / 100), right / 100, bottom / 100);
                                doc.AddImageBitmap(img, alpha);
                            }
                        }
                        img.Dispose();
                    }
                    catch { }
                    ms.Dispose();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
