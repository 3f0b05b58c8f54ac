/*
 * Exports a two-page document to a PDF with the given metadata, password text, PDF type and flags,
 * then reads the file back through the pdfinfo and qpdf command-line tools. Saved is the shared
 * entry point for every test, and Encryption wraps qpdf's encryption report. Metadata and password
 * are tab-separated strings, and flag bits choose which info entries, open action, layout and page
 * mode are written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PelleRo.Tests
{
    public class SaveTests
    {
        static String Saved(String MetaData = "", String Password = "", int PDFType = 0, int Flags = 0)
        {
            String dest = Files.Temp("saved.pdf");
            // The path is only returned once Export has returned 2 for the two-page input, so a
            // failed export stops the test here rather than inside a tool call.
            Assert.Equal(2, ExportTests.Export(ExportTests.TwoPages(), dest, MetaData: MetaData, Password: Password, PDFType: PDFType, Flags: Flags));
            return dest;
        }

        static String Encryption(String Pdf, String Password)
        {
            // The password is passed unquoted; an empty string yields --password=, which the
            // unencrypted check below relies on.
            return Files.Run("qpdf", "--show-encryption --password=" + Password + " \"" + Pdf + "\"");
        }

        [Fact]
        public void PasswordTextEncryptsWithAESAndThePermissions()
        {
            // The metadata fields run title, subject, author, keywords, creator, producer. The
            // password fields give the method, the user and owner passwords, then three 0/1 values
            // that the asserts below tie to the printed permissions.
            String aes128 = Saved("T\tS\tA\tK\tC\tMy Producer", "AES128\tuser\towner\t0\t1\t0", Flags: 2 | 4);
            Assert.Matches("(?m)^Producer: +My Producer$", Files.Run("pdfinfo", "-upw user \"" + aes128 + "\""));
            Assert.Contains(">My Producer<", Files.Run("pdfinfo", "-meta -upw user \"" + aes128 + "\""));
            Assert.Contains("stream encryption method: AESv2", Encryption(aes128, "user"));
            Assert.Contains("Supplied password is owner password", Encryption(aes128, "owner"));
            Assert.Contains("print high resolution: allowed", Encryption(aes128, "user"));
            Assert.Contains("extract for any purpose: allowed", Encryption(aes128, "user"));
            Assert.Contains("modify other: not allowed", Encryption(aes128, "user"));

            // Passwords are taken as they are, braces and all.
            String aes256 = Saved(Password: "AES256\t{0}\towner\t1\t0\t0");
            Assert.Contains("Supplied password is user password", Encryption(aes256, "{0}"));
            Assert.Contains("stream encryption method: AESv3", Encryption(aes256, "{0}"));
            Assert.Contains("print high resolution: not allowed", Encryption(aes256, "{0}"));

            // Here the asserts expect neither encryption nor a PDF/A marker, although the password
            // text names AES128.
            String plain = Saved(MetaData: "T\tS\tA\tK\tC\tP", Password: "AES128\tuser", PDFType: 2, Flags: 2);
            Assert.Contains("File is not encrypted", Encryption(plain, ""));
            Assert.DoesNotContain("pdfaid", Files.Run("pdfinfo", "-meta \"" + plain + "\""));
        }

        [Fact]
        public void MetadataGoesIntoTheXmpAndTheInfoAsTheFlagsSay()
        {
            const String meta = "Title\tSubject\tAuthor\tKeywords\tCreator\tProducer";
            // All four bits write every field. Each later save drops one bit: without 8 the Title
            // is gone, without 16 the Author, and without 2 the Keywords.
            String all = Saved(meta, Flags: 2 | 4 | 8 | 16);
            String info = Files.Run("pdfinfo", "\"" + all + "\""), xmp = Files.Run("pdfinfo", "-meta \"" + all + "\"");
            foreach (String key in new[] { "Title", "Subject", "Author", "Keywords", "Creator", "Producer" })
            {
                Assert.Matches("(?m)^" + key + ": +" + key + "$", info);
                Assert.Contains(">" + key + "<", xmp);
            }
            Assert.Matches("(?m)^CreationDate: +\\S", info);
            Assert.Contains("xmp:ModifyDate>", xmp);

            String untitled = Files.Run("pdfinfo", "\"" + Saved(meta, Flags: 2 | 4 | 16) + "\"");
            Assert.DoesNotMatch("(?m)^Title: +Title", untitled);
            Assert.Matches("(?m)^Author: +Author$", untitled);
            Assert.DoesNotMatch("(?m)^Author: +Author", Files.Run("pdfinfo", "\"" + Saved(meta, Flags: 2 | 4 | 8) + "\""));
            Assert.DoesNotContain("Keywords", Files.Run("pdfinfo", "\"" + Saved(meta, Flags: 4 | 8 | 16) + "\""));
            // With only two fields given, no Keywords entry appears even with all flags set.
            Assert.DoesNotContain("Keywords", Files.Run("pdfinfo", "\"" + Saved("Title\tSubject", Flags: 2 | 4 | 8 | 16) + "\""));
        }

        [Fact]
        public void OpenModeFlagsSetTheCatalogInBothSavePaths()
        {
            // Each tuple holds the PDFType, the flags and the view expected after the page
            // reference. The last case repeats 512 on the PDFType 2 save path.
            foreach (Tuple<int, int, String> mode in new[] { Tuple.Create(0, 256, "/FitH null"), Tuple.Create(0, 512, "/Fit"), Tuple.Create(0, 1024, "/XYZ null null 1"), Tuple.Create(2, 512 | 2048, "/Fit") })
            {
                // QDF mode with object streams disabled prints the file uncompressed to standard
                // output. Collapsing whitespace lets the regexes match across line breaks.
                String catalog = Regex.Replace(Files.Run("qpdf", "--qdf --object-streams=disable \"" + Saved(PDFType: mode.Item1, Flags: mode.Item2) + "\" -"), @"\s+", " ");
                Match action = Regex.Match(catalog, @"/OpenAction \[ (\d+) 0 R (.*?) \]");
                // The open action must name the first /Kids object, so the file opens on the first
                // page.
                Assert.Equal(Regex.Match(catalog, @"/Kids \[ (\d+) 0 R").Groups[1].Value, action.Groups[1].Value);
                Assert.Equal(mode.Item3, action.Groups[2].Value);
                Assert.Equal((mode.Item2 & 512) > 0, catalog.Contains("/PageLayout /SinglePage"));
                // Only the 512 | 2048 case, 2560, exceeds 1024.
                Assert.Equal(mode.Item2 > 1024, catalog.Contains("/PageMode /UseThumbs"));
            }
        }

        [Fact]
        public void PDFTypeWritesThePDFALevelAndKeepsTheMetadata()
        {
            String[] levels = { "part='1' pdfaid:conformance='B'", "part='2' pdfaid:conformance='B'", "part='3' pdfaid:conformance='B'", "part='2' pdfaid:conformance='U'", "part='3' pdfaid:conformance='U'" };
            for (int type = 1; type <= 5; type++)
            {
                String pdf = Saved("Title\tSubject\tAuthor\tKeywords\tCreator\tProducer", PDFType: type, Flags: 2 | 4 | 8 | 16);
                // Type 4, for example, expects part 2 with conformance U.
                Assert.Contains("pdfaid:" + levels[type - 1], Files.Run("pdfinfo", "-meta \"" + pdf + "\""));
                String info = Files.Run("pdfinfo", "\"" + pdf + "\"");
                Assert.Matches("(?m)^Title: +Title$", info);
                Assert.Matches("(?m)^Producer: +Producer$", info);
            }
            // No conformance is named: the conformance save throws and the plain save is used.
            Assert.DoesNotContain("pdfaid", Files.Run("pdfinfo", "-meta \"" + Saved(PDFType: 6) + "\""));
        }
    }
}
