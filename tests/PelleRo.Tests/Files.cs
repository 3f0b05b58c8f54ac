using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace PelleRo.Tests
{
    /// <summary>
    /// Test inputs written by hand and the poppler tools that read the results.
    /// </summary>
    public static class Files
    {
        public static String Temp(String Name)
        {
            String dir = Path.Combine(Path.GetTempPath(), "pellero-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Name);
        }

        /// <summary>
        /// A null-terminated byte string, one byte per character, as the host passes it.
        /// </summary>
        public static byte[] Bytes(String Value)
        {
            return Value.Select(c => (byte)c).Concat(new byte[] { 0 }).ToArray();
        }

        /// <summary>
        /// One text line in content stream syntax, drawn with font F1 (Helvetica) unless told.
        /// </summary>
        public static String Line(String Text, double X = 72, double Y = 700, double Size = 12, String Font = "F1")
        {
            return FormattableString.Invariant($"BT /{Font} {Size} Tf {X} {Y} Td ({Text}) Tj ET\n");
        }

        /// <summary>
        /// Writes a PDF whose pages are (width, height, rotation, content); F1 is Helvetica, F2
        /// Courier and F3 a font named by MarkerFont (Times-Roman by default).
        /// </summary>
        public static String Pdf(String Path, IEnumerable<Tuple<double, double, int, String>> Pages, String MarkerFont = "Times-Roman")
        {
            return Pdf(Path, Pages, "<< /Type /Font /Subtype /Type1 /BaseFont /" + MarkerFont + " >>", new String[0]);
        }

        /// <summary>
        /// As above with object 3 (font F3) given whole, and Extra objects from number 5 on; the
        /// fonts among them are F4, F5 and so on.
        /// </summary>
        public static String Pdf(String Path, IEnumerable<Tuple<double, double, int, String>> Pages, String Font3, params String[] Extra)
        {
            List<String> objects = new List<String> { "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>", Font3, null };
            objects.AddRange(Extra);
            String fonts = "/F1 1 0 R /F2 2 0 R /F3 3 0 R" + String.Concat(Extra.Select((o, i) => o.StartsWith("<< /Type /Font") ? " /F" + (4 + Extra.Take(i).Count(e => e.StartsWith("<< /Type /Font"))) + " " + (5 + i) + " 0 R" : ""));
            List<int> kids = new List<int>();
            foreach (Tuple<double, double, int, String> p in Pages)
            {
                objects.Add("<< /Length " + p.Item4.Length + " >>\nstream\n" + p.Item4 + "\nendstream");
                objects.Add(FormattableString.Invariant($"<< /Type /Page /Parent 4 0 R /MediaBox [0 0 {p.Item1} {p.Item2}] /Rotate {p.Item3} /Resources << /Font << {fonts} >> >> /Contents {objects.Count} 0 R >>"));
                kids.Add(objects.Count);
            }
            objects[3] = "<< /Type /Pages /Kids [" + String.Join(" ", kids.Select(k => k + " 0 R")) + "] /Count " + kids.Count + " >>";
            objects.Add("<< /Type /Catalog /Pages 4 0 R >>");
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root " + objects.Count + " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            File.WriteAllText(Path, pdf.ToString(), Encoding.GetEncoding(28591));
            return Path;
        }

        /// <summary>
        /// A Letter-sized PDF of Count pages, each with the line "Page N".
        /// </summary>
        public static String Numbered(String Path, int Count)
        {
            return Pdf(Path, Enumerable.Range(1, Count).Select(n => Tuple.Create(612.0, 792.0, 0, Line("Page " + n))));
        }

        public static String Run(String Program, String Arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(Program, Arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                String output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The text of each page, by pdftotext.
        /// </summary>
        public static String[] PageTexts(String Pdf)
        {
            return Run("pdftotext", "-layout \"" + Pdf + "\" -").Split('\f').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }
    }
}
