/*
 * Runs one PelleRo.Main entry point, named by the first command-line argument, with the remaining
 * arguments converted to the types it takes. String arguments become pinned null-terminated byte
 * strings, numbers are parsed as int, and single bytes are taken from an argument's first
 * character. The entry point's return value is printed, or for GetBitmap and
 * GetJpegBitmapFromMemory the returned bitmap handle is printed and the bitmap is saved as PNG.
 * The exit code is 0 after a call and 2 when no arguments are given or the name is unknown.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace PelleRo.Host
{
    /// <summary>
    /// Does the native fax host's part: one command per exported entry point of PelleRo.Main, its
    /// arguments passed as null-terminated byte strings, and the return value printed.
    /// </summary>
    public static class Program
    {
        public static unsafe int Main(String[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Host.exe <entry point> <arguments...>");
                return 2;
            }
            // a holds only the entry point's own arguments, so a[0] is the first one after the
            // name; a missing argument throws IndexOutOfRangeException instead of returning 2.
            String[] a = args.Skip(1).ToArray();
            switch (args[0])
            {
                case "Initialize":
                    Console.WriteLine(PelleRo.Main.Initialize());
                    return 0;
                case "GetVersion":
                    Console.WriteLine(PelleRo.Main.GetVersion());
                    return 0;
                case "ConvertXPSToPDF":
                    // fixed pins every byte array, so the pointers are valid only for the one call
                    // in its body. (byte)a[6][0] passes the first character's code, so "Y" gives
                    // 89, and an empty argument throws.
                    fixed (byte* xps = Bytes(a[0]), pdf = Bytes(a[1]), bmp = Bytes(a[2]), fields = Bytes(a[3]), filter = Bytes(a[4]))
                        Console.WriteLine(PelleRo.Main.ConvertXPSToPDF(xps, pdf, bmp, fields, filter, int.Parse(a[5]), (byte)a[6][0], (byte)a[7][0]));
                    return 0;
                case "ConvertPDFToBMP":
                    fixed (byte* source = Bytes(a[0]), dest = Bytes(a[1]), bmp = Bytes(a[2]), fields = Bytes(a[3]), filter = Bytes(a[4]))
                        Console.WriteLine(PelleRo.Main.ConvertPDFToBMP(source, dest, bmp, fields, filter, int.Parse(a[5]), (byte)a[6][0], (byte)a[7][0], a[8] == "1"));
                    return 0;
                case "ConvertPDFToTIFF":
                    fixed (byte* source = Bytes(a[0]), tiff = Bytes(a[1]))
                        Console.WriteLine(PelleRo.Main.ConvertPDFToTIFF(source, tiff));
                    return 0;
                case "ExportPDF":
                    // Arguments 4, 6 and 7 name files whose text is passed, not the names
                    // themselves; an empty argument passes just the terminating zero.
                    fixed (byte* source = Bytes(a[0]), dest = Bytes(a[1]), xps = Bytes(a[2]), image = Bytes(a[3]), header = Bytes(Text(a[4])), demo = Bytes(a[5]), meta = Bytes(Text(a[6])), password = Bytes(Text(a[7])))
                        Console.WriteLine(PelleRo.Main.ExportPDF(source, dest, xps, image, header, demo, meta, password, int.Parse(a[8]), int.Parse(a[9])));
                    return 0;
                case "GetPDFPages":
                    fixed (byte* source = Bytes(a[0]), dest = Bytes(a[1]))
                        Console.WriteLine(PelleRo.Main.GetPDFPages(source, dest, int.Parse(a[2]), int.Parse(a[3])));
                    return 0;
                case "MergePDF":
                    fixed (byte* dest = Bytes(a[0]), file1 = Bytes(a[1]), file2 = Bytes(a[2]))
                        Console.WriteLine(PelleRo.Main.MergePDF(dest, file1, file2));
                    return 0;
                case "GetBitmap":
                    fixed (byte* pdf = Bytes(a[0]))
                        SaveBitmap(PelleRo.Main.GetBitmap(pdf, int.Parse(a[1]), int.Parse(a[2])), a[3]);
                    return 0;
                case "GetJpegBitmapFromMemory":
                    // The bytes have no terminator, so their length is passed alongside the pinned
                    // pointer.
                    byte[] data = File.ReadAllBytes(a[0]);
                    fixed (byte* p = data)
                        SaveBitmap(PelleRo.Main.GetJpegBitmapFromMemory(p, data.Length, a[1] == "1"), a[2]);
                    return 0;
            }
            Console.Error.WriteLine("unknown entry point: " + args[0]);
            return 2;
        }

        /// <summary>
        /// One byte per character and a terminating zero, as the host passes strings.
        /// </summary>
        static byte[] Bytes(String Value)
        {
            // Each char keeps only its low 8 bits, so characters above U+00FF do not survive
            // unchanged.
            return Value.Select(c => (byte)c).Concat(new byte[] { 0 }).ToArray();
        }

        /// <summary>
        /// The text of the file that an argument names; an empty argument passes "".
        /// </summary>
        static String Text(String Path)
        {
            // Code page 28591 is ISO-8859-1, which maps each byte to the char of the same value,
            // so Bytes turns this text back into the file's exact bytes.
            return Path.Length == 0 ? "" : File.ReadAllText(Path, Encoding.GetEncoding(28591));
        }

        /// <summary>
        /// Prints the handle as a number, or "0" for a null handle and then stops; otherwise it
        /// saves a PNG at Path and prints the size, such as "612 x 792".
        /// </summary>
        static void SaveBitmap(IntPtr Handle, String Path)
        {
            Console.WriteLine(Handle == IntPtr.Zero ? "0" : Handle.ToString());
            if (Handle == IntPtr.Zero) return;
            using (Bitmap bitmap = Image.FromHbitmap(Handle))
            {
                bitmap.Save(Path, ImageFormat.Png);
                Console.WriteLine(bitmap.Width + " x " + bitmap.Height);
            }
        }
    }
}
