/*
 * Checks data-field extraction: text inside '@' command markers, or text written in a chosen
 * marker font, is listed as F records in a tab-separated fields text and removed from the pages.
 * Inputs are hand-built PDFs from Files or XPS packages from RenderingTests.Xps. Results are read
 * back through the fields file, pdftotext and pdffonts, or through ParseDataFields.DataFields when
 * the parser runs directly on an ABCpdf Doc.
 */
using System;
using System.IO;
using System.Linq;
using PelleRo.Parse;
using WebSupergoo.ABCpdf12;
using Xunit;

namespace PelleRo.Tests
{
    public class DataFieldsTests
    {
        /// <summary>
        /// The last column of each F line.
        /// </summary>
        static String[] Fields(String DataFields)
        {
            // Splits on CRLF, keeps only lines starting with the F tag and a tab, and takes the
            // text after the last tab, so P page records drop out. For example "F\t1\t...\t@F211
            // 0123456@" gives "@F211 0123456@".
            return DataFields.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.StartsWith("F\t")).Select(l => l.Split('\t').Last()).ToArray();
        }

        /// <summary>
        /// Parses A4 pages of the given content with "Times" as the marker font (F3, Times-Roman).
        /// </summary>
        static ParseDataFields Parse(out Doc Doc, params String[] Pages)
        {
            // Every page is A4 in points (595.28 by 841.89) and unrotated.
            String pdf = Files.Pdf(Files.Temp("marker.pdf"), Pages.Select(c => Tuple.Create(595.28, 841.89, 0, c)));
            Doc = new Doc();
            Doc.Read(pdf, new XReadOptions());
            // The parser works on the Doc handed back through the out parameter, so callers can
            // save it and see what was removed.
            return new ParseDataFields(Doc, "Times", true, '@', '@');
        }

        static double Left(String Pdf, String Word)
        {
            // pdftotext -bbox writes one word element per word, with xMin as the first quoted
            // value. The line ending in the word is picked and that value is parsed with invariant
            // culture. First throws if the word is absent.
            String line = Files.Run("pdftotext", "-bbox \"" + Pdf + "\" -").Split('\n').First(l => l.EndsWith(">" + Word + "</word>"));
            return double.Parse(line.Split('"')[1], System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public unsafe void PDFToBMPWritesTheFieldsAndRemovesTheCommands()
        {
            String pdf = Files.Pdf(Files.Temp("fields.pdf"), new[]
            {
                Tuple.Create(595.28, 841.89, 0, Files.Line("Fax to @F211 0123456@ today") + Files.Line("@F212 info@example.com@", 72, 650)),
                Tuple.Create(612.0, 792.0, 90, Files.Line("@F307 Offer 12@", 72, 500))
            });
            String dest = Files.Temp("dest.pdf"), bmp = Files.Temp("fields.bin"), fields = Files.Temp("fields.txt");
            fixed (byte* s = Files.Bytes(pdf), d = Files.Bytes(dest), b = Files.Bytes(bmp), f = Files.Bytes(fields), none = Files.Bytes(""))
            {
                // Returns 2 for the two pages. The two '@' bytes match the delimiters around the
                // commands in the page text.
                Assert.Equal(2, PelleRo.Main.ConvertPDFToBMP(s, d, b, f, none, 0, (byte)'@', (byte)'@', false));
            }
            // Sizes are in hundredths of a point, so 595.28 becomes 59528. Page two has /Rotate
            // 90: its P record reads 79200 by 61200 with L, and its F record reads 61200 by 79200.
            // The first field's X of 10868 is past the line start of 7200 because "Fax to " comes
            // before it.
            Assert.Equal(
                "P\t1\t2\tA4\t26\t59528\t84189\tP\r\n" +
                "F\t1\t59528\t84189\tHelvetica\t1200\t10868\t70960\t1200\t@F211 0123456@\r\n" +
                "F\t1\t59528\t84189\tHelvetica\t1200\t7200\t65960\t1200\t@F212 info@example.com@\r\n" +
                "P\t2\t2\tLetter\t2\t79200\t61200\tL\r\n" +
                "F\t2\t61200\t79200\tHelvetica\t1200\t7200\t50960\t1200\t@F307 Offer 12@\r\n", File.ReadAllText(fields));
            String text = Files.Run("pdftotext", "\"" + dest + "\" -");
            // Both the command and its content leave the page text.
            Assert.DoesNotContain("@F", text);
            Assert.DoesNotContain("0123456", text);
            // The words around the removed command keep their x position, so the rest of the line
            // is not reflowed.
            Assert.Equal(Left(pdf, "today"), Left(dest, "today"));
            Assert.Equal(Left(pdf, "Fax"), Left(dest, "Fax"));
        }

        [Fact]
        public unsafe void XPSToPDFWritesTheFieldsAndRemovesTheCommand()
        {
            String xps = RenderingTests.Xps(Files.Temp("fax.xps"), "Fax @F211 0123456@ end"), pdf = Files.Temp("fax.pdf"), bmp = Files.Temp("fax.bin"), fields = Files.Temp("fax.txt");
            fixed (byte* x = Files.Bytes(xps), p = Files.Bytes(pdf), b = Files.Bytes(bmp), f = Files.Bytes(fields), none = Files.Bytes(""))
            {
                Assert.Equal(1, PelleRo.Main.ConvertXPSToPDF(x, p, b, f, none, 0, (byte)'@', (byte)'@'));
            }
            // The XPS page is 816 by 1056 at 96 per inch, which is 612 by 792 points. It is
            // reported as Letter, 61200 by 79200, in portrait.
            Assert.StartsWith("P\t1\t1\tLetter\t2\t61200\t79200\tP\r\nF\t1\t61200\t79200\t", File.ReadAllText(fields));
            Assert.Equal(new[] { "@F211 0123456@" }, Fields(File.ReadAllText(fields)));
            // Splitting on spaces, newlines and form feeds leaves only the words on either side of
            // the removed command.
            Assert.Equal(new[] { "Fax", "end" }, Files.Run("pdftotext", "\"" + pdf + "\" -").Split(new[] { '\n', '\f', ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void KeywordsInTheMarkerFontBecomeFieldsAndTheFontIsPurged()
        {
            Doc doc;
            ParseDataFields fields = Parse(out doc,
                Files.Line("Dear customer") + Files.Line("FAX: 0123456 FAX: 0999", 72, 600, 12, "F3"),
                Files.Line("Page two") + Files.Line("fax = 0777", 72, 600, 12, "F3"));
            // Text in F3 is read as keyword and value. The two FAX values on page one become F211
            // fields with @F299@ between them, and the page-two "fax =" value follows @F599@.
            // Keyword case and the colon or equals sign make no difference.
            Assert.Equal(new[] { "@F211 0123456@", "@F299@", "@F211 0999@", "@F599@", "@F211 0777@" }, Fields(fields.DataFields));

            String saved = Files.Temp("purged.pdf");
            doc.Save(saved);
            String fonts = Files.Run("pdffonts", saved);
            // The saved file no longer uses the marker font, Helvetica stays, and only the lines
            // that were not in the marker font remain on the pages.
            Assert.DoesNotContain("Times", fonts);
            Assert.Contains("Helvetica", fonts);
            Assert.Equal(new[] { "Dear customer", "Page two" }, Files.PageTexts(saved));
        }

        [Fact]
        public void MarkerTextWithoutKeywordIsAFaxNumberOrAnAddress()
        {
            Doc doc;
            // Without a keyword, a number with +, spaces and brackets becomes an F211 field, and
            // text with @ becomes an F212 field with its @ escaped by a backslash. Any other text
            // gives no field.
            Assert.Equal(new[] { "@F211 +49 (30) 123@" }, Fields(Parse(out doc, Files.Line("+49 (30) 123", 72, 600, 12, "F3")).DataFields));
            Assert.Equal(new[] { "@F212 info\\@example.com@" }, Fields(Parse(out doc, Files.Line("info@example.com", 72, 600, 12, "F3")).DataFields));
            Assert.Empty(Fields(Parse(out doc, Files.Line("call me ext 12", 72, 600, 12, "F3")).DataFields));
        }

        [Fact]
        public void LongUnterminatedCommandsStayAndTinyCommandsAreFound()
        {
            Doc doc;
            // The first line is a 300-digit command with no closing '@'. The second is a complete
            // command. Both are set at 2 points.
            ParseDataFields fields = Parse(out doc, Files.Line("@F211 " + new String('1', 300), 10, 600, 2) + Files.Line("@F211 0123456@", 72, 500, 2));
            Assert.Equal(new[] { "@F211 0123456@" }, Fields(fields.DataFields));
            String saved = Files.Temp("tiny.pdf");
            doc.Save(saved);
            String text = Files.Run("pdftotext", "\"" + saved + "\" -");
            // The unterminated command stays in the page text, while the terminated one is removed
            // and listed.
            Assert.Contains("@F211 111", text);
            Assert.DoesNotContain("0123456", text);
        }
    }
}
