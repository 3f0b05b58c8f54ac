// Stand-in for ABCpdf 12's rendering: Ghostscript renders the Rect area of the current page to a
// PNM image, which becomes a System.Drawing bitmap; TIFF pages go to Group 4 through tiffcp.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using PdfSharp.Pdf;

namespace WebSupergoo.ABCpdf12
{
    public class XRendering
    {
        public enum ColorSpaceType { Gray, Rgb }

        public enum Compression { None, G4 }

        readonly Doc doc;

        public double DotsPerInch = 72;
        public ColorSpaceType ColorSpace = ColorSpaceType.Rgb;
        public int BitsPerChannel = 8;
        public Boolean UseEmbeddedHalftone;
        public String DefaultHalftone = "";
        /// <summary>
        /// Nothing in this stub reads SaveQuality, whereas in ABCpdf it sets the quality of JPEG
        /// output.
        /// </summary>
        public int SaveQuality = 75;
        public Boolean SaveAppend;
        public Compression SaveCompression = Compression.None;

        internal XRendering(Doc Doc)
        {
            doc = Doc;
        }

        public byte[] GetData(String Name)
        {
            MemoryStream ms = new MemoryStream();
            Save(Name, ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Name is not read here, so the image is always written as a BMP, whereas ABCpdf picks the
        /// output format from the extension of Name.
        /// </summary>
        public void Save(String Name, Stream Stream)
        {
            using (Bitmap bitmap = Render(ColorSpace == ColorSpaceType.Gray ? BitsPerChannel : 24))
                bitmap.Save(Stream, ImageFormat.Bmp);
        }

        public Bitmap GetBitmap()
        {
            return Render(24);
        }

        /// <summary>
        /// Writes a ".tif" page as 1-bit Group 4 when SaveCompression is G4, appended to the file
        /// when SaveAppend is set; any other name is written as a BMP.
        /// </summary>
        public void Save(String Path)
        {
            if (!Path.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) && !Path.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase))
            {
                // Any extension other than .tif or .tiff gives a BMP file in this stub, whereas
                // ABCpdf chooses the image format from the extension.
                using (FileStream f = File.Create(Path)) Save(Path, f);
                return;
            }
            String page = System.IO.Path.GetTempFileName();
            try
            {
                Pnm image = Pnm.Render(doc, Device(SaveCompression == Compression.G4 ? 1 : 8), (int)DotsPerInch);
                File.WriteAllBytes(page, image.ToTiff(Threshold(), (int)DotsPerInch));
                Boolean append = SaveAppend && File.Exists(Path);
                Tool.Run("tiffcp", (SaveCompression == Compression.G4 ? "-c g4 " : "") + (append ? "-a " : "") + "\"" + page + "\" \"" + Path + "\"");
            }
            finally
            {
                File.Delete(page);
            }
        }

        /// <summary>
        /// The gray level below which a pixel becomes black with "threshold=N", or -1 when
        /// Ghostscript's own halftone is used.
        /// </summary>
        int Threshold()
        {
            int n;
            if (DefaultHalftone.StartsWith("threshold=", StringComparison.OrdinalIgnoreCase) && int.TryParse(DefaultHalftone.Substring(10), out n)) return n * 255 / 100;
            return -1;
        }

        String Device(int Bits)
        {
            return Bits == 24 ? "ppmraw" : Bits == 1 && Threshold() < 0 ? "pbmraw" : "pgmraw";
        }

        Bitmap Render(int Bits)
        {
            Pnm image = Pnm.Render(doc, Device(Bits), (int)DotsPerInch);
            PixelFormat format = Bits == 1 ? PixelFormat.Format1bppIndexed : Bits == 24 ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed;
            Bitmap bitmap = new Bitmap(image.Width, image.Height, format);
            if (Bits == 1)
            {
                ColorPalette palette = bitmap.Palette;
                palette.Entries[0] = System.Drawing.Color.White;
                palette.Entries[1] = System.Drawing.Color.Black;
                bitmap.Palette = palette;
            }
            else if (Bits == 8)
            {
                ColorPalette palette = bitmap.Palette;
                for (int i = 0; i < 256; i++) palette.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
                bitmap.Palette = palette;
            }
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, format);
            for (int y = 0; y < image.Height; y++)
            {
                byte[] row = Bits == 1 ? image.BitRow(y, Threshold()) : image.Row(y);
                if (Bits == 24)
                    for (int x = 0; x < row.Length; x += 3) { byte r = row[x]; row[x] = row[x + 2]; row[x + 2] = r; }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bitmap.UnlockBits(data);
            bitmap.SetResolution((float)DotsPerInch, (float)DotsPerInch);
            return bitmap;
        }
    }

    /// <summary>
    /// A page image as Ghostscript's PNM devices write it: P4 (1 bit, 1 is black), P5 (gray) or
    /// P6 (RGB).
    /// </summary>
    class Pnm
    {
        internal int Width, Height, Kind;
        byte[] data;
        int offset;

        /// <summary>
        /// Renders doc's Rect area of its current page.
        /// </summary>
        internal static Pnm Render(Doc doc, String Device, int Dpi)
        {
            PdfPage page = doc.CurrentPage;
            PdfItem crop = page.Elements["/CropBox"];
            page.CropBox = new PdfRectangle(new PdfSharp.Drawing.XPoint(doc.Rect.Left, doc.Rect.Bottom), new PdfSharp.Drawing.XPoint(doc.Rect.Right, doc.Rect.Top));
            try
            {
                byte[] data = doc.Bytes();
                page = doc.CurrentPage;
                return new Pnm(Tool.Convert(data, "gs", "-q -dNOPAUSE -dBATCH -dSAFER -dUseCropBox -dFirstPage=" + doc.PageNumber + " -dLastPage=" + doc.PageNumber + " -r" + Dpi + " -sDEVICE=" + Device + " -o \"{1}\" \"{0}\""));
            }
            finally
            {
                if (crop == null) page.Elements.Remove("/CropBox"); else page.Elements["/CropBox"] = crop;
            }
        }

        Pnm(byte[] Data)
        {
            data = Data;
            Kind = Token()[1] - '0';
            Width = int.Parse(Token(), CultureInfo.InvariantCulture);
            Height = int.Parse(Token(), CultureInfo.InvariantCulture);
            if (Kind != 4) Token();
            offset++;
        }

        String Token()
        {
            while (Char.IsWhiteSpace((char)data[offset]) || data[offset] == '#')
            {
                if (data[offset] == '#') while (data[offset] != '\n') offset++;
                offset++;
            }
            int start = offset;
            while (!Char.IsWhiteSpace((char)data[offset])) offset++;
            return System.Text.Encoding.ASCII.GetString(data, start, offset - start);
        }

        int RowLength { get { return Kind == 4 ? (Width + 7) / 8 : Kind == 5 ? Width : Width * 3; } }

        internal byte[] Row(int Y)
        {
            byte[] row = new byte[RowLength];
            Array.Copy(data, offset + Y * RowLength, row, 0, RowLength);
            return row;
        }

        /// <summary>
        /// Row Y at 1 bit, 1 for black: gray levels below Threshold are black.
        /// </summary>
        internal byte[] BitRow(int Y, int Threshold)
        {
            if (Kind == 4) return Row(Y);
            byte[] gray = Row(Y);
            byte[] row = new byte[(Width + 7) / 8];
            for (int x = 0; x < Width; x++)
                if (gray[x] < Threshold) row[x / 8] |= (byte)(0x80 >> (x % 8));
            return row;
        }

        /// <summary>
        /// An uncompressed one-strip TIFF: 1 bit with 1 for black, or 8-bit gray.
        /// </summary>
        internal byte[] ToTiff(int Threshold, int Dpi)
        {
            Boolean bilevel = Kind == 4 || Threshold >= 0;
            MemoryStream strip = new MemoryStream();
            for (int y = 0; y < Height; y++)
            {
                byte[] row = bilevel ? BitRow(y, Threshold) : Row(y);
                strip.Write(row, 0, row.Length);
            }
            // Tags with their types (3 short, 4 long, 5 rational) and values: width, height, bits,
            // no compression, photometric, strip offset, rows per strip, strip bytes, x and y
            // resolution, and inches.
            ushort[] tags = { 256, 257, 258, 259, 262, 273, 278, 279, 282, 283, 296 };
            ushort[] types = { 4, 4, 3, 3, 3, 4, 4, 4, 5, 5, 3 };
            uint[] values = { (uint)Width, (uint)Height, bilevel ? 1u : 8u, 1, bilevel ? 0u : 1u, 0, (uint)Height, (uint)strip.Length, 0, 0, 2 };
            int count = tags.Length;
            uint rational = (uint)(8 + 2 + count * 12 + 4);
            values[5] = rational + 8;
            values[8] = rational;
            values[9] = rational;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(new byte[] { 0x49, 0x49, 42, 0 });
            w.Write(8u);
            w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                w.Write(tags[i]);
                w.Write(types[i]);
                w.Write(1u);
                if (types[i] == 3) { w.Write((ushort)values[i]); w.Write((ushort)0); } else w.Write(values[i]);
            }
            w.Write(0u);
            w.Write((uint)Dpi);
            w.Write(1u);
            w.Write(strip.ToArray());
            return ms.ToArray();
        }
    }
}
