/*
 * Drives ExportPDF through one helper that pins each string argument as a null-terminated byte
 * buffer. Each test then checks one export feature on the written PDF: XPS pages laid over PDF
 * pages, images placed from a binary record file, a header band, or a demo text line. Pages are
 * checked as text through pdftotext and as pixels through pdftoppm renderings at 72 dpi. At that
 * resolution a pixel coordinate equals a point measured from the top left.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PelleRo.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Runs ExportPDF with PDFType 0 and the given flags, returning its result.
        /// </summary>
        public static unsafe int Export(String Source, String Dest, String Xps = "", String Images = "", String Header = "", String Demo = "", String MetaData = "", String Password = "", int PDFType = 0, int Flags = 0)
        {
            // An empty string becomes a lone zero byte, which is how an absent argument is passed.
            fixed (byte* s = Files.Bytes(Source), d = Files.Bytes(Dest), x = Files.Bytes(Xps), i = Files.Bytes(Images), h = Files.Bytes(Header), demo = Files.Bytes(Demo), m = Files.Bytes(MetaData), p = Files.Bytes(Password))
            {
                return PelleRo.Main.ExportPDF(s, d, x, i, h, demo, m, p, PDFType, Flags);
            }
        }

        /// <summary>
        /// Page Page of a PDF at 72 dpi, by pdftoppm.
        /// </summary>
        static Bitmap Picture(String Pdf, int Page)
        {
            String png = Files.Temp("page");
            // -singlefile drops the page-number suffix, so the output lands at png + ".png".
            Files.Run("pdftoppm", "-r 72 -png -singlefile -f " + Page + " -l " + Page + " \"" + Pdf + "\" \"" + png + "\"");
            return new Bitmap(new MemoryStream(File.ReadAllBytes(png + ".png")));
        }

        public static String TwoPages()
        {
            return Files.Numbered(Files.Temp("two.pdf"), 2);
        }

        [Fact]
        public void XPSPagesAreStampedOverThePDFPages()
        {
            String xps = RenderingTests.Xps(Files.Temp("three.xps"), "Overlay one", "Overlay two", "Overlay three");
            String plain = Files.Temp("plain.pdf"), kept = Files.Temp("kept.pdf"), alone = Files.Temp("alone.pdf");
            // With no flags, the two PDF pages stay and the overlay is stamped on them: the result
            // is 2 and page one holds both texts. Flag 1 gives 3, one page per XPS page, and page
            // one holds only the overlay.
            Assert.Equal(2, Export(TwoPages(), plain, xps));
            Assert.Equal(3, Export(TwoPages(), kept, xps, Flags: 1));
            // With no source PDF, the XPS pages alone make up the output.
            Assert.Equal(3, Export("", alone, xps));

            Assert.Contains("Overlay", Files.PageTexts(plain)[0]);
            Assert.Contains("Page", Files.PageTexts(plain)[0]);
            Assert.Equal("Overlay one", Files.PageTexts(kept)[0]);
            Assert.Equal(new[] { "Overlay one", "Overlay two", "Overlay three" }, Files.PageTexts(alone));
            // With neither a source nor an XPS, or with no destination, the result is 0.
            Assert.Equal(0, Export("", alone));
            Assert.Equal(0, Export(TwoPages(), ""));
        }

        static byte[] Record(String Descriptor, Bitmap Image, ImageFormat Format)
        {
            MemoryStream image = new MemoryStream();
            Image.Save(image, Format);
            byte[] d = Encoding.ASCII.GetBytes(Descriptor);
            // A record is the descriptor length and the image length as Int32s in machine byte
            // order, then the ASCII descriptor, then the encoded image. For example, a 30-byte
            // descriptor and 800 image bytes make 8 + 30 + 800 bytes.
            return BitConverter.GetBytes(d.Length).Concat(BitConverter.GetBytes((int)image.Length)).Concat(d).Concat(image.ToArray()).ToArray();
        }

        static Bitmap Filled(Color Background, Color Square)
        {
            Bitmap b = new Bitmap(40, 20);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Background);
                // The left 10 of the 40 pixels take the square's colour.
                g.FillRectangle(new SolidBrush(Square), 0, 0, 10, 20);
            }
            return b;
        }

        [Fact]
        public void ImagesStandAtTheirPlacesAndWhiteIsSeeThroughWithAlpha()
        {
            // Page one holds a black box from x 300 to 400 and, on a 792-high page, from 292 to
            // 392 down from the top. Page two is empty.
            String pdf = Files.Pdf(Files.Temp("box.pdf"), new[] { Tuple.Create(612.0, 792.0, 0, "0 g 300 400 100 100 re f\n"), Tuple.Create(612.0, 792.0, 0, "") });
            String images = Files.Temp("images.bin"), dest = Files.Temp("images.pdf");
            // Descriptors give pages, format, then x, y, width and height in hundredths of a point
            // from the top left, then an alpha flag. The first record covers 72 to 216 across and
            // 72 to 144 down on both pages. The third record has only two numbers.
            File.WriteAllBytes(images, Record("1,2|jpeg|7200|7200|14400|7200|0", Filled(Color.Blue, Color.Blue), ImageFormat.Jpeg)
                .Concat(Record("1|png|28000|30000|14400|7200|1", Filled(Color.White, Color.Black), ImageFormat.Png))
                .Concat(Record("1|png|0|0", Filled(Color.Red, Color.Red), ImageFormat.Png))
                .Concat(Record("1|png|0|0|14400|7200|0", Filled(Color.Red, Color.Red), ImageFormat.Png)).ToArray());
            Assert.Equal(2, Export(pdf, dest, Images: images));

            Bitmap page = Picture(dest, 1);
            // At 140,100 the blue JPEG shows; the loose R bound allows for JPEG colour shifts.
            Assert.True(page.GetPixel(140, 100).B > 200 && page.GetPixel(140, 100).R < 60);
            // 60,60 lies outside every image, so it stays white.
            Assert.Equal(255, page.GetPixel(60, 60).R);
            Assert.True(Picture(dest, 2).GetPixel(140, 100).B > 200);
            // Left 280, top 300: the black square of the PNG, then its white over the black box
            // (x 300 to 400) and beside it.
            Assert.Equal(0, page.GetPixel(285, 330).R);
            Assert.Equal(0, page.GetPixel(350, 330).R);
            Assert.Equal(255, page.GetPixel(410, 330).R);
            // The short descriptor ended the reading: no red at the top left.
            Assert.Equal(255, page.GetPixel(5, 5).R);

            // A missing images file is not an error: both pages are still written, without the
            // blue.
            Assert.Equal(2, Export(pdf, dest, Images: images + ".none"));
            Assert.Equal(255, Picture(dest, 1).GetPixel(140, 100).R);
        }

        [Fact]
        public void HeaderDrawsABandWithWhiteTextOnTheListedPages()
        {
            // The C line sets up the band. Each H line gives a page number, then the left, centre
            // and right texts. Page 9 doesn't exist, so its texts are not drawn.
            String header = "C\t2270\t710\t910\t1\t0\tHelvetica-Bold\nH\t1\tLeft text\tCentre text\tRight text\nH\t9\tNo\tSuch\tPage\n";
            String band = Files.Temp("band.pdf"), plain = Files.Temp("plain.pdf");
            Assert.Equal(2, Export(TwoPages(), band, Header: header));
            // The two C flags are swapped here and the band is set for page 2. No black band is
            // drawn, but the texts still lead page two.
            Assert.Equal(2, Export(TwoPages(), plain, Header: "C\t2270\t710\t910\t0\t1\tHelvetica-Bold\nH\t2\tLeft text\tCentre text\tRight text\n"));

            // -layout keeps the three texts on one line separated by runs of spaces, and splitting
            // on double spaces recovers them.
            String[] top = Files.PageTexts(band)[0].Split('\n')[0].Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            Assert.Equal(new[] { "Left text", "Centre text", "Right text" }, top);
            // Pixel 200,12 lies in the band at the top of page one, so it is black there and white
            // on the unlisted page two.
            Assert.Equal(0, Picture(band, 1).GetPixel(200, 12).R);
            Assert.Equal(255, Picture(band, 2).GetPixel(200, 12).R);
            Assert.DoesNotContain("Such", Files.Run("pdftotext", "\"" + band + "\" -"));
            Assert.Equal(255, Picture(plain, 2).GetPixel(200, 12).R);
            Assert.StartsWith("Left text", Files.PageTexts(plain)[1]);
        }

        [Fact]
        public void DemoTextRunsAcrossTheFootInTranslucentRed()
        {
            String dest = Files.Temp("demo.pdf");
            Assert.Equal(2, Export(TwoPages(), dest, Demo: "DEMO"));
            String word = Files.Run("pdftotext", "-bbox -f 2 -l 2 \"" + dest + "\" -").Split('\n').First(l => l.EndsWith(">DEMO</word>"));
            // The odd-indexed quoted values are xMin, yMin, xMax and yMax in points from the top
            // left. The word must span about 30 to 581 across the 612-wide page and sit more than
            // 740 down.
            double[] box = word.Split('"').Where((s, i) => i % 2 == 1).Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.InRange(box[0], 29, 31);
            Assert.InRange(box[2], 580, 583);
            Assert.True(box[3] > 740);
            // Row 760 is scanned from x 30 for the first pixel whose green drops below 250.
            Color red = Enumerable.Range(30, 550).Select(x => Picture(dest, 1).GetPixel(x, 760)).First(c => c.G < 250);
            // Full red with equal, lowered green and blue is red mixed into the white page, which
            // is what translucent red gives.
            Assert.True(red.R == 255 && red.G > 150 && red.B == red.G);
        }
    }
}
