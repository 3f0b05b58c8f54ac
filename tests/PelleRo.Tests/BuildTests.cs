/*
 * Exercises PelleRo.Main entry points that take null-terminated byte paths: licence start-up and
 * version, page extraction, merging, and JPEG decoding into a GDI bitmap handle. Each path string
 * becomes a byte buffer through Files.Bytes and is pinned with fixed for the call. Written PDFs
 * are read back through pdftotext via Files.PageTexts, and returned bitmaps are checked by size
 * and pixel alpha.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace PelleRo.Tests
{
    public class BuildTests
    {
        [Fact]
        public void LicenceIsRefusedAndVersionIs12()
        {
            // Initialize is expected to refuse the licence in this environment, while GetVersion
            // still answers 12.
            Assert.False(PelleRo.Main.Initialize());
            Assert.Equal(12, PelleRo.Main.GetVersion());
        }

        [Fact]
        public unsafe void GetPDFPagesCopiesTheRangeInOrder()
        {
            String source = Files.Numbered(Files.Temp("five.pdf"), 5);
            String dest = Files.Temp("range.pdf");
            fixed (byte* s = Files.Bytes(source), d = Files.Bytes(dest), missing = Files.Bytes(source + ".none"))
            {
                // Pages 2 and 4 are inclusive bounds, so three pages are written, in source order.
                Assert.Equal(3, PelleRo.Main.GetPDFPages(s, d, 2, 4));
                Assert.Equal(new[] { "Page 2", "Page 3", "Page 4" }, Files.PageTexts(dest));

                File.Delete(dest);
                // An end page of 6 lies beyond the five-page source. The call returns 0, and the
                // deleted destination is not written again.
                Assert.Equal(0, PelleRo.Main.GetPDFPages(s, d, 2, 6));
                Assert.False(File.Exists(dest));

                // A source that doesn't exist gives -1, kept apart from the 0 of a bad range.
                Assert.Equal(-1, PelleRo.Main.GetPDFPages(missing, d, 1, 1));
            }
        }

        [Fact]
        public unsafe void MergePDFPutsTheFirstFileFirst()
        {
            String first = Files.Numbered(Files.Temp("two.pdf"), 2);
            String second = Files.Pdf(Files.Temp("three.pdf"), new[] { 1, 2, 3 }.Select(n => Tuple.Create(612.0, 792.0, 0, Files.Line("Second " + n))));
            String dest = Files.Temp("merged.pdf");
            fixed (byte* d = Files.Bytes(dest), a = Files.Bytes(first), b = Files.Bytes(second))
            {
                // The destination comes first, then the sources in output order; 5 is 2 + 3 pages.
                Assert.Equal(5, PelleRo.Main.MergePDF(d, a, b));
            }
            Assert.Equal(new[] { "Page 1", "Page 2", "Second 1", "Second 2", "Second 3" }, Files.PageTexts(dest));
        }

        [Fact]
        public unsafe void JpegBitmapKeepsItsSizeAndTurnsWhiteTransparent()
        {
            Bitmap picture = new Bitmap(40, 30);
            using (Graphics g = Graphics.FromImage(picture))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Black, 20, 0, 20, 30);
            }
            MemoryStream jpeg = new MemoryStream();
            picture.Save(jpeg, ImageFormat.Jpeg);
            byte[] data = jpeg.ToArray();
            // Mono writes no resolution into the JFIF header (units 0, density 1:1); a camera or
            // scanner writes 96 dpi.
            byte[] dpi = (byte[])data.Clone();
            // By the JFIF layout, byte 13 is the density unit and bytes 15 and 17 are the low
            // bytes of the X and Y density, so this copy claims 96 dots per inch.
            dpi[13] = 1;
            dpi[15] = 96;
            dpi[17] = 96;
            byte[] garbage = { 1, 2, 3, 4, 5, 6 };

            fixed (byte* p = data, r = dpi, q = garbage)
            {
                using (Bitmap plain = Image.FromHbitmap(PelleRo.Main.GetJpegBitmapFromMemory(p, data.Length, false)))
                {
                    Assert.Equal(new Size(40, 30), plain.Size);
                }
                // The 96 dpi copy and the original without a resolution must give the same alpha
                // result, so the transparency does not depend on the header's density.
                foreach (IntPtr bits in new[] { PelleRo.Main.GetJpegBitmapFromMemory(r, dpi.Length, true), PelleRo.Main.GetJpegBitmapFromMemory(p, data.Length, true) })
                {
                    using (Bitmap alpha = Image.FromHbitmap(bits))
                    {
                        // With the alpha flag, the white left half (x 0 to 19) becomes fully
                        // transparent and the black right half stays opaque. x 5 and 35 lie well
                        // inside each half, away from the blurred JPEG edge.
                        Assert.Equal(0, alpha.GetPixel(5, 15).A);
                        Assert.Equal(255, alpha.GetPixel(35, 15).A);
                    }
                }
                // Bytes that are not a JPEG give a null handle.
                Assert.Equal(IntPtr.Zero, PelleRo.Main.GetJpegBitmapFromMemory(q, garbage.Length, false));
            }
        }
    }
}
