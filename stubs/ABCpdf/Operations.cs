// Stand-in for ABCpdf 12's operations (WebSupergoo.ABCpdf12.Operations). Text comes from PdfPig,
// tied to the content stream operators that PDFsharp reads; PDF/A is written by Ghostscript.
// ReduceSizeOperation unembeds fonts only: images are not resampled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using UglyToad.PdfPig.Content;
using WebSupergoo.ABCpdf12.Objects;

namespace WebSupergoo.ABCpdf12.Operations
{
    public enum ProcessingSourceType { FontObject, Other }

    public class ProcessingInfo
    {
        public ProcessingSourceType SourceType;
    }

    public class ProcessingObjectEventArgs : EventArgs
    {
        public ProcessingInfo Info = new ProcessingInfo();
        public Object Object;
        public Boolean Cancel;
    }

    public delegate void ProcessingObjectEventHandler(Object sender, ProcessingObjectEventArgs args);

    public class ReduceSizeOperation
    {
        readonly Doc doc;

        public event ProcessingObjectEventHandler ProcessingObject;

        public Boolean CompressImages, RefactorImages;
        public int ColorImageDpi, ColorImageQuality, GrayImageDpi, GrayImageQuality, MonochromeImageDpi, MonochromeImageQuality;
        public Boolean UnembedComplexFonts, UnembedCorruptFonts, UnembedSimpleFonts, UnembedUnusualFonts;

        public ReduceSizeOperation(Doc Doc)
        {
            doc = Doc;
        }

        /// <summary>
        /// Offers every font object to ProcessingObject; a font not cancelled loses its embedded
        /// program when the switch for its kind (simple, complex Type0, unusual) is on.
        /// </summary>
        public void Compact(Boolean Remove)
        {
            // Only font objects are offered to ProcessingObject in this stub, whereas ABCpdf also
            // raises the event for the image objects that the operation processes.
            foreach (FontObject font in doc.ObjectSoup.Catalog.GetFonts())
            {
                ProcessingObjectEventArgs args = new ProcessingObjectEventArgs { Object = font };
                args.Info.SourceType = ProcessingSourceType.FontObject;
                if (ProcessingObject != null) ProcessingObject(this, args);
                String subtype = font.Dict.Elements.GetName("/Subtype");
                Boolean unembed = subtype == "/Type0" ? UnembedComplexFonts : subtype == "/Type1" || subtype == "/TrueType" || subtype == "/MMType1" ? UnembedSimpleFonts : UnembedUnusualFonts;
                PdfDictionary descriptor = font.Descriptor;
                if (args.Cancel || !unembed || descriptor == null) continue;
                foreach (String key in new[] { "/FontFile", "/FontFile2", "/FontFile3" }) descriptor.Elements.Remove(key);
            }
        }
    }

    public class PageList
    {
        internal readonly List<int> Pages = new List<int>();

        public void AddPages(params int[] Numbers)
        {
            Pages.AddRange(Numbers);
        }
    }

    /// <summary>
    /// One glyph drawn by a text operator: Owner (a page or form XObject) draws it with operator
    /// number Operator of its content, as code number Glyph of that operator's strings.
    /// </summary>
    public class TextFragment
    {
        public FontObject Font { get; internal set; }
        public double FontSize { get; internal set; }
        public XRect Rect { get; internal set; }
        public PdfDictionary Owner { get; internal set; }
        public int Operator { get; internal set; }
        public int Glyph { get; internal set; }
        public int CodeLength { get; internal set; }

        /// <summary>
        /// The TJ adjustment, in thousandths of text space, that moves as far as this glyph does.
        /// </summary>
        public double Advance { get; internal set; }
    }

    public class TextOperation
    {
        readonly Doc doc;
        List<TextFragment> chars = new List<TextFragment>();

        public Boolean Hyphenation;
        public Dictionary<char, String> Substitutions = new Dictionary<char, String>();
        public double WordAffinity = 0.5;
        public PageList PageContents = new PageList();

        public TextOperation(Doc Doc)
        {
            doc = Doc;
        }

        /// <summary>
        /// The text of the pages in content order, with a space where two glyphs stand further
        /// apart than WordAffinity times the font size and a line break where the baseline moves.
        /// </summary>
        public String GetText()
        {
            chars = new List<TextFragment>();
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            using (UglyToad.PdfPig.PdfDocument pig = UglyToad.PdfPig.PdfDocument.Open(Unrotated()))
            {
                foreach (int number in PageContents.Pages)
                {
                    List<TextFragment> slots = new ContentWalker().Walk(doc.Pdf.Pages[number - 1]);
                    Letter previous = null;
                    int k = 0;
                    foreach (Letter letter in pig.GetPage(number).Letters)
                    {
                        if (k >= slots.Count) break;
                        TextFragment fragment = Fragment(letter, slots[k++]);
                        if (previous != null)
                        {
                            String gap = Gap(previous, letter);
                            text.Append(gap);
                            chars.AddRange(gap.Select(c => (TextFragment)null));
                        }
                        foreach (char c in letter.Value)
                        {
                            String s;
                            if (!Substitutions.TryGetValue(c, out s)) s = c.ToString();
                            text.Append(s);
                            chars.AddRange(s.Select(x => fragment));
                        }
                        previous = letter;
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// The document's bytes with no page rotation, so that PdfPig places the glyphs in the
        /// page's own coordinates; the document keeps its rotation.
        /// </summary>
        byte[] Unrotated()
        {
            int[] rotations = doc.Pdf.Pages.Cast<PdfPage>().Select(p => p.Elements.GetInteger("/Rotate")).ToArray();
            foreach (PdfPage page in doc.Pdf.Pages) page.Elements.Remove("/Rotate");
            byte[] data = doc.Bytes();
            for (int i = 0; i < rotations.Length; i++)
                if (rotations[i] != 0) doc.Pdf.Pages[i].Elements.SetInteger("/Rotate", rotations[i]);
            return data;
        }

        String Gap(Letter Previous, Letter Letter)
        {
            double dx = Previous.EndBaseLine.X - Previous.StartBaseLine.X, dy = Previous.EndBaseLine.Y - Previous.StartBaseLine.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length == 0) { dx = 1; dy = 0; length = 1; }
            dx /= length; dy /= length;
            double ox = Letter.StartBaseLine.X - Previous.StartBaseLine.X, oy = Letter.StartBaseLine.Y - Previous.StartBaseLine.Y;
            if (Math.Abs(ox * dy - oy * dx) > 0.25 * Math.Max(Previous.PointSize, 1)) return "\n";
            double gap = (Letter.StartBaseLine.X - Previous.EndBaseLine.X) * dx + (Letter.StartBaseLine.Y - Previous.EndBaseLine.Y) * dy;
            Boolean blank = String.IsNullOrWhiteSpace(Previous.Value) || String.IsNullOrWhiteSpace(Letter.Value);
            return !blank && gap > WordAffinity * Previous.PointSize ? " " : "";
        }

        /// <summary>
        /// Completes the walker's slot for this letter with its size, box and advance.
        /// </summary>
        static TextFragment Fragment(Letter Letter, TextFragment slot)
        {
            double size = Letter.PointSize;
            PdfDictionary descriptor = slot.Font == null ? null : slot.Font.Descriptor;
            double ascent = descriptor != null && descriptor.Elements.ContainsKey("/Ascent") ? descriptor.Elements.GetReal("/Ascent") / 1000 : 0.8;
            double descent = descriptor != null && descriptor.Elements.ContainsKey("/Descent") ? descriptor.Elements.GetReal("/Descent") / 1000 : -0.2;
            double width = Letter.EndBaseLine.X - Letter.StartBaseLine.X;
            slot.FontSize = size;
            slot.Rect = new XRect { Left = Letter.StartBaseLine.X, Right = Letter.EndBaseLine.X, Top = Letter.StartBaseLine.Y + ascent * size, Bottom = Letter.StartBaseLine.Y + descent * size };
            if (slot.Advance == 0 && size > 0) slot.Advance = Math.Abs(width) / size * 1000;
            return slot;
        }

        /// <summary>
        /// The fragments that drew characters Start to Start + Length - 1 of the last text.
        /// </summary>
        public IEnumerable<TextFragment> Select(int Start, int Length)
        {
            return chars.Skip(Start).Take(Length).Where(f => f != null).Distinct().ToList();
        }
    }

    /// <summary>
    /// Lists the glyphs that a page's content draws, in the order PdfPig numbers them, following
    /// form XObjects, with each glyph's font and its width from the font's widths.
    /// </summary>
    class ContentWalker
    {
        readonly List<TextFragment> slots = new List<TextFragment>();

        internal List<TextFragment> Walk(PdfPage Page)
        {
            Walk(Page, Page.Resources, ContentReader.ReadContent(Page));
            return slots;
        }

        void Walk(PdfDictionary Owner, PdfDictionary Resources, CSequence Content)
        {
            PdfDictionary fonts = Resources == null ? null : Resources.Elements.GetDictionary("/Font");
            PdfDictionary xobjects = Resources == null ? null : Resources.Elements.GetDictionary("/XObject");
            PdfDictionary font = null;
            double size = 1, tc = 0, tw = 0;
            Stack<Tuple<PdfDictionary, double, double, double>> saved = new Stack<Tuple<PdfDictionary, double, double, double>>();
            for (int i = 0; i < Content.Count; i++)
            {
                COperator op = Content[i] as COperator;
                if (op == null) continue;
                String name = op.OpCode.Name;
                if (name == "q") saved.Push(Tuple.Create(font, size, tc, tw));
                else if (name == "Q" && saved.Count > 0) { Tuple<PdfDictionary, double, double, double> s = saved.Pop(); font = s.Item1; size = s.Item2; tc = s.Item3; tw = s.Item4; }
                else if (name == "Tf" && fonts != null)
                {
                    font = fonts.Elements.GetDictionary(((CName)op.Operands[0]).Name);
                    size = Number(op.Operands[1]);
                }
                else if (name == "Tc") tc = Number(op.Operands[0]);
                else if (name == "Tw") tw = Number(op.Operands[0]);
                else if (name == "\"") { tw = Number(op.Operands[0]); tc = Number(op.Operands[1]); }
                else if (name == "Do" && xobjects != null)
                {
                    PdfDictionary form = xobjects.Elements.GetDictionary(((CName)op.Operands[0]).Name);
                    if (form != null && form.Elements.GetName("/Subtype") == "/Form")
                        Walk(form, form.Elements.GetDictionary("/Resources") ?? Resources, ContentReader.ReadContent(form.Stream.UnfilteredValue));
                }
                if (name != "Tj" && name != "TJ" && name != "'" && name != "\"") continue;
                int length = font != null && font.Elements.GetName("/Subtype") == "/Type0" ? 2 : 1;
                int glyph = 0;
                foreach (CString s in Strings(op))
                {
                    byte[] bytes = s.Value.Select(c => (byte)c).ToArray();
                    for (int b = 0; b + length <= bytes.Length; b += length)
                    {
                        int code = length == 2 ? bytes[b] << 8 | bytes[b + 1] : bytes[b];
                        double width = Width(font, code);
                        double spacing = tc + (length == 1 && code == 32 ? tw : 0);
                        slots.Add(new TextFragment
                        {
                            Owner = Owner, Operator = i, Glyph = glyph++, CodeLength = length,
                            Font = font == null ? null : new FontObject(font),
                            Advance = width == 0 ? 0 : width + spacing * 1000 / size
                        });
                    }
                }
            }
        }

        static IEnumerable<CString> Strings(COperator Op)
        {
            CObject last = Op.Operands[Op.Operands.Count - 1];
            return last is CArray ? ((CArray)last).OfType<CString>() : new[] { (CString)last };
        }

        static double Number(CObject Value)
        {
            return Value is CInteger ? ((CInteger)Value).Value : ((CReal)Value).Value;
        }

        /// <summary>
        /// The glyph's width in thousandths of text space from /Widths or /W, 0 when unknown.
        /// </summary>
        static double Width(PdfDictionary Font, int Code)
        {
            if (Font == null) return 0;
            PdfArray descendants = Font.Elements.GetArray("/DescendantFonts");
            if (descendants == null)
            {
                PdfArray widths = Font.Elements.GetArray("/Widths");
                int index = Code - Font.Elements.GetInteger("/FirstChar");
                return widths != null && index >= 0 && index < widths.Elements.Count ? widths.Elements.GetReal(index) : 0;
            }
            PdfDictionary cid = (PdfDictionary)((PdfReference)descendants.Elements[0]).Value;
            PdfArray w = cid.Elements.GetArray("/W");
            for (int i = 0; w != null && i + 1 < w.Elements.Count;)
            {
                int first = w.Elements.GetInteger(i);
                PdfArray list = w.Elements[i + 1] as PdfArray ?? (w.Elements[i + 1] is PdfReference ? ((PdfReference)w.Elements[i + 1]).Value as PdfArray : null);
                if (list != null)
                {
                    if (Code >= first && Code < first + list.Elements.Count) return list.Elements.GetReal(Code - first);
                    i += 2;
                }
                else
                {
                    if (Code >= first && Code <= w.Elements.GetInteger(i + 1)) return w.Elements.GetReal(i + 2);
                    i += 3;
                }
            }
            return cid.Elements.ContainsKey("/DW") ? cid.Elements.GetReal("/DW") : 1000;
        }
    }

    public enum PdfConformance { None = 0, PdfA1b = 1, PdfA2b = 2, PdfA3b = 3, PdfA2u = 4, PdfA3u = 5 }

    /// <summary>
    /// Saves the document as PDF/A through Ghostscript's pdfwrite (-dPDFA), which writes level B;
    /// the U levels are declared in its XMP, and the Producer that was set is put back.
    /// </summary>
    public class PdfConformityOperation : IDisposable
    {
        public PdfConformance Conformance;

        public void Save(Doc Doc, String Path)
        {
            if (Conformance == PdfConformance.None) throw new InvalidOperationException("No conformance is set.");
            int part = Conformance == PdfConformance.PdfA2u ? 2 : Conformance == PdfConformance.PdfA3u ? 3 : (int)Conformance;
            String input = System.IO.Path.GetTempFileName(), marks = System.IO.Path.GetTempFileName();
            try
            {
                Doc.Save(input);
                File.WriteAllText(marks, Doc.ObjectSoup.Catalog.OpenMarks());
                byte[] data = Tool.Convert(input, "gs", "-q -dNOPAUSE -dBATCH -dSAFER -dPDFA=" + part + " -dPDFACompatibilityPolicy=1 -sColorConversionStrategy=RGB -sDEVICE=pdfwrite -o \"{1}\" \"{0}\" \"" + marks + "\"");
                System.Text.Encoding latin = System.Text.Encoding.GetEncoding(28591);
                String text = latin.GetString(data);
                if (part != (int)Conformance) text = text.Replace("pdfaid:conformance='B'", "pdfaid:conformance='U'");
                System.Text.RegularExpressions.Match producer = System.Text.RegularExpressions.Regex.Match(text, @"/Producer ?\(([^)]*)\)");
                data = latin.GetBytes(text);
                File.WriteAllBytes(Path, producer.Success ? Doc.ObjectSoup.Catalog.Restamp(data, producer.Groups[1].Value) : data);
            }
            finally
            {
                File.Delete(input);
                File.Delete(marks);
            }
        }

        public void Dispose()
        {
        }
    }
}
