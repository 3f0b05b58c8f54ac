/*
 * Covers the rendering entry points of PelleRo.Main: PDF or PostScript to a bitmap record file,
 * PDF to TIFF, one page as a GDI bitmap handle, and XPS to PDF. It also checks which fonts
 * ParseReduce leaves embedded. Inputs are hand-built PDFs carrying a grey box, XPS packages zipped
 * by Xps, and a small PostScript file. Record files are split back by Records, pixels are read at
 * 200 dpi, and pdftotext, pdffonts and tiffinfo check the PDF and TIFF output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PelleRo.Parse;
using WebSupergoo.ABCpdf12;
using Xunit;

namespace PelleRo.Tests
{
    public class RenderingTests
    {
        /// <summary>
        /// Fills a 100 by 50 point rectangle at x 72, y 500 from the bottom in 50% grey, then sets
        /// the fill back to black.
        /// </summary>
        const String GreyBox = "0.5 g 72 500 100 50 re f 0 g\n";

        static String TwoSizes()
        {
            // Page one is A4 and page two Letter, so the record sizes show whether each page is
            // rendered at its own size.
            return Files.Pdf(Files.Temp("two.pdf"), new[] { Tuple.Create(595.28, 841.89, 0, Files.Line("Hello A4") + GreyBox), Tuple.Create(612.0, 792.0, 0, Files.Line("Hello Letter") + GreyBox) });
        }

        /// <summary>
        /// The records of a BMP file: page number and bitmap.
        /// </summary>
        public static List<Tuple<int, Bitmap>> Records(String Path)
        {
            byte[] data = File.ReadAllBytes(Path);
            List<Tuple<int, Bitmap>> records = new List<Tuple<int, Bitmap>>();
            // Each record is an Int32 byte length, an Int32 page number, then that many bytes of
            // encoded image. The loop steps 8 plus the length each time, so a first length of 5000
            // puts the next record at offset 5008.
            for (int o = 0; o < data.Length; o += 8 + BitConverter.ToInt32(data, o))
                records.Add(Tuple.Create(BitConverter.ToInt32(data, o + 4), new Bitmap(new MemoryStream(data, o + 8, BitConverter.ToInt32(data, o)))));
            return records;
        }

        /// <summary>
        /// Whether the pixel at X, Y points from the top left of a 200 dpi page is black.
        /// </summary>
        static Boolean Black(Bitmap Page, double X, double Y)
        {
            // Points become pixels by multiplying by 200/72, so 122 points lands on pixel 338. R
            // of 0 is black in the 1-bit output.
            return Page.GetPixel((int)(X * 200 / 72), (int)(Y * 200 / 72)).R == 0;
        }

        [Fact]
        public unsafe void PDFToBMPWritesOnePageRecordAtTheFilterThreshold()
        {
            String pdf = TwoSizes(), dark = Files.Temp("75.bin"), light = Files.Temp("40.bin");
            fixed (byte* s = Files.Bytes(pdf), none = Files.Bytes(""), d = Files.Bytes(dark), l = Files.Bytes(light), filter = Files.Bytes("threshold=40"))
            {
                Assert.Equal(2, PelleRo.Main.ConvertPDFToBMP(s, none, d, none, none, 0, (byte)'@', (byte)'@', false));
                // The second call differs only in passing "threshold=40" as the filter text.
                Assert.Equal(2, PelleRo.Main.ConvertPDFToBMP(s, none, l, none, filter, 0, (byte)'@', (byte)'@', false));
            }
            List<Tuple<int, Bitmap>> records = Records(dark);
            Assert.Equal(new[] { 1, 2 }, records.Select(r => r.Item1));
            // At 200 dpi, A4's 595.28 by 841.89 points is 1653.6 by 2338.6 pixels, rounded to 1654
            // by 2339. Letter's 612 by 792 gives exactly 1700 by 2200.
            Assert.Equal(new Size(1654, 2339), records[0].Item2.Size);
            Assert.Equal(new Size(1700, 2200), records[1].Item2.Size);
            Assert.Equal(System.Drawing.Imaging.PixelFormat.Format1bppIndexed, records[0].Item2.PixelFormat);
            // The point 122, 316.89 down lies inside the grey box, which spans x 72 to 172 and y
            // 500 to 550 from the bottom. It is black with no filter and white at threshold 40.
            Assert.True(Black(records[0].Item2, 122, 841.89 - 525));
            Assert.False(Black(Records(light)[0].Item2, 122, 841.89 - 525));
        }

        [Fact]
        public unsafe void PostScriptToBMPAlsoWritesTheDestinationPDF()
        {
            String ps = Files.Temp("two.ps"), dest = Files.Temp("dest.pdf"), bmp = Files.Temp("ps.bin"), only = Files.Temp("only.pdf");
            File.WriteAllText(ps, "%!PS\n/Helvetica findfont 12 scalefont setfont\n72 700 moveto (PostScript one) show showpage\n72 700 moveto (PostScript two) show showpage\n");
            fixed (byte* s = Files.Bytes(ps), d = Files.Bytes(dest), b = Files.Bytes(bmp), o = Files.Bytes(only), none = Files.Bytes(""))
            {
                // Here the source is PostScript, and both a destination PDF and a bitmap file are
                // named.
                Assert.Equal(2, PelleRo.Main.ConvertPDFToBMP(s, d, b, none, none, 100, (byte)'@', (byte)'@', true));
                // Without a bitmap file, only the destination PDF is written.
                Assert.Equal(2, PelleRo.Main.ConvertPDFToBMP(d, o, none, none, none, 100, (byte)'@', (byte)'@', false));
            }
            Assert.Equal(new[] { "PostScript one", "PostScript two" }, Files.PageTexts(dest));
            // Converting the produced PDF again gives the same page texts, so that output is
            // itself a usable source.
            Assert.Equal(Files.PageTexts(dest), Files.PageTexts(only));
            Assert.Equal(2, Records(bmp).Count);
        }

        [Fact]
        public unsafe void PDFToTIFFWritesGroup4PagesAt200Dpi()
        {
            String tiff = Files.Temp("out.tif");
            fixed (byte* s = Files.Bytes(TwoSizes()), t = Files.Bytes(tiff))
            {
                Assert.Equal(2, PelleRo.Main.ConvertPDFToTIFF(s, t));
            }
            String info = Files.Run("tiffinfo", tiff);
            // Splitting around "CCITT Group 4" counts the directories with that compression, one
            // per page.
            Assert.Equal(2, info.Split(new[] { "CCITT Group 4" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Image Width: 1700 Image Length: 2200", info);
            Assert.Contains("Resolution: 200, 200 pixels/inch", info);
            Assert.Contains("Bits/Sample: 1", info);
        }

        [Fact]
        public unsafe void GetBitmapRendersOnePageAtItsSize()
        {
            fixed (byte* s = Files.Bytes(TwoSizes()))
            {
                // At 72 dpi a page's pixels equal its points, so the Letter page 2 comes back as
                // 612 by 792.
                using (Bitmap page = Image.FromHbitmap(PelleRo.Main.GetBitmap(s, 2, 72)))
                {
                    Assert.Equal(new Size(612, 792), page.Size);
                }
                // A page number past the last page gives a null handle.
                Assert.Equal(IntPtr.Zero, PelleRo.Main.GetBitmap(s, 3, 72));
            }
        }

        /// <summary>
        /// An XPS file with one page per text, drawn in Liberation Sans.
        /// </summary>
        public static String Xps(String Path, params String[] Texts)
        {
            // Builds the package by hand: content types, the root relationship to the fixed
            // document sequence, one fixed document listing a page part per text, and the font
            // every glyph run refers to.
            using (ZipArchive zip = ZipFile.Open(Path, ZipArchiveMode.Create))
            {
                Action<String, String> add = (name, text) => { using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text); };
                add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"fdseq\" ContentType=\"application/vnd.ms-package.xps-fixeddocumentsequence+xml\"/><Default Extension=\"fdoc\" ContentType=\"application/vnd.ms-package.xps-fixeddocument+xml\"/><Default Extension=\"fpage\" ContentType=\"application/vnd.ms-package.xps-fixedpage+xml\"/><Default Extension=\"ttf\" ContentType=\"application/vnd.ms-opentype\"/><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/></Types>");
                add("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Type=\"http://schemas.microsoft.com/xps/2005/06/fixedrepresentation\" Target=\"/Seq.fdseq\" Id=\"R0\"/></Relationships>");
                add("Seq.fdseq", "<FixedDocumentSequence xmlns=\"http://schemas.microsoft.com/xps/2005/06\"><DocumentReference Source=\"/Doc.fdoc\"/></FixedDocumentSequence>");
                add("Doc.fdoc", "<FixedDocument xmlns=\"http://schemas.microsoft.com/xps/2005/06\">" + String.Concat(Texts.Select((t, i) => "<PageContent Source=\"/" + i + ".fpage\"/>")) + "</FixedDocument>");
                // Pages are 816 by 1056 in XPS units of 1/96 inch, which is 8.5 by 11 inches. Each
                // page holds one glyph run with its origin at 96,120, one inch in from the left.
                for (int i = 0; i < Texts.Length; i++)
                    add(i + ".fpage", "<FixedPage xmlns=\"http://schemas.microsoft.com/xps/2005/06\" Width=\"816\" Height=\"1056\" xml:lang=\"en-US\"><Glyphs Fill=\"#FF000000\" FontUri=\"/font.ttf\" FontRenderingEmSize=\"16\" OriginX=\"96\" OriginY=\"120\" UnicodeString=\"" + Texts[i] + "\"/></FixedPage>");
                // The font is copied from a fixed system path, so the tests that build XPS need
                // that file present.
                zip.CreateEntryFromFile("/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf", "font.ttf");
            }
            return Path;
        }

        [Fact]
        public unsafe void XPSToPDFWritesThePDFAndThePageRecords()
        {
            String xps = Xps(Files.Temp("two.xps"), "XPS one", "XPS two"), pdf = Files.Temp("xps.pdf"), bmp = Files.Temp("xps.bin");
            fixed (byte* x = Files.Bytes(xps), p = Files.Bytes(pdf), b = Files.Bytes(bmp), none = Files.Bytes(""), missing = Files.Bytes(xps + ".none"))
            {
                Assert.Equal(2, PelleRo.Main.ConvertXPSToPDF(x, p, b, none, none, 0, (byte)'@', (byte)'@'));
                // A missing XPS source gives -1.
                Assert.Equal(-1, PelleRo.Main.ConvertXPSToPDF(missing, p, b, none, none, 0, (byte)'@', (byte)'@'));
            }
            Assert.Equal(new[] { "XPS one", "XPS two" }, Files.PageTexts(pdf));
            Assert.Equal(new[] { 1, 2 }, Records(bmp).Select(r => r.Item1));
        }

        [Fact]
        public void ReduceKeepsSymbolicAndListedFontsEmbedded()
        {
            // Code page 28591 maps each byte to one char, so the font survives as a string and
            // ttf.Length equals its byte count. Files.Pdf writes with the same code page, so the
            // stream /Length stays correct.
            String ttf = File.ReadAllText("/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf", Encoding.GetEncoding(28591));
            // Builds a TrueType font whose descriptor embeds object 5. Flags 32 is the nonsymbolic
            // bit and 4 the symbolic one.
            Func<String, int, String> font = (name, flags) => "<< /Type /Font /Subtype /TrueType /BaseFont /" + name + " /FirstChar 32 /LastChar 32 /Widths [278] /FontDescriptor << /Type /FontDescriptor /FontName /" + name + " /Flags " + flags + " /FontBBox [0 0 1000 1000] /ItalicAngle 0 /Ascent 900 /Descent -200 /CapHeight 700 /StemV 80 /FontFile2 5 0 R >> >>";
            String content = Files.Line("Plain", 72, 700, 12, "F3") + Files.Line("Symbol", 72, 650, 12, "F4") + Files.Line("Barcode", 72, 600, 12, "F5");
            // PlainSans is object 3, named F3. Among the extras, the font stream is object 5, and
            // the fonts at 6 and 7 become F4 and F5, because only extras that start as font
            // dictionaries get a name.
            String path = Files.Pdf(Files.Temp("fonts.pdf"), new[] { Tuple.Create(612.0, 792.0, 0, content) }, font("PlainSans", 32),
                "<< /Length " + ttf.Length + " >>\nstream\n" + ttf + "\nendstream", font("SymbolSans", 4), font("MyCode128", 32));

            Doc doc = new Doc();
            doc.Read(path, new XReadOptions());
            // ParseReduce changes the loaded Doc in place, and the save below captures the result.
            new ParseReduce(doc, false, 600, 100);
            String saved = Files.Temp("reduced.pdf");
            doc.Save(saved);

            String[] fonts = Files.Run("pdffonts", saved).Split('\n');
            // pdffonts prints yes or no in its embedded column. The plain nonsymbolic font loses
            // its embedding, while SymbolSans and MyCode128 keep theirs.
            Assert.Contains(" no ", fonts.Single(l => l.StartsWith("PlainSans")));
            Assert.Contains(" yes ", fonts.Single(l => l.StartsWith("SymbolSans")));
            Assert.Contains(" yes ", fonts.Single(l => l.StartsWith("MyCode128")));
        }
    }
}
