// Stand-in for ABCpdf 12 (WebSupergoo.ABCpdf12), which no registry serves. The document is a
// PDFsharp PdfDocument; XPS is read through xpstopdf, PostScript through Ghostscript, and all
// drawing is handed to PDFsharp's XGraphics with the Liberation fonts.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using WebSupergoo.ABCpdf12.Objects;

namespace WebSupergoo.ABCpdf12
{
    /// <summary>
    /// Stands in for the licence server: every licence is refused.
    /// </summary>
    public static class XSettings
    {
        public static Boolean LicenseValid { get; private set; }

        public static int Version { get { return 12; } }

        public static Boolean InstallRedistributionLicense(String License)
        {
            return false;
        }

        public static Boolean InstallTrialLicense(String License)
        {
            return false;
        }
    }

    public enum ReadModuleType { Pdf, XpsAny, GhostScript }

    public class XReadOptions
    {
        public ReadModuleType ReadModule = ReadModuleType.Pdf;
    }

    /// <summary>
    /// A rectangle in PDF points, written as "left bottom right top".
    /// </summary>
    public class XRect
    {
        public double Left, Bottom, Right, Top;

        public double Width { get { return Right - Left; } }

        public double Height { get { return Top - Bottom; } }

        public String String
        {
            get { return String.Join(" ", new[] { Left, Bottom, Right, Top }.Select(v => v.ToString(CultureInfo.InvariantCulture))); }
            set
            {
                double[] v = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                Left = v[0]; Bottom = v[1]; Right = v[2]; Top = v[3];
            }
        }

        public void SetRect(double X, double Y, double Width, double Height)
        {
            Left = X; Bottom = Y; Right = X + Width; Top = Y + Height;
        }

        internal static XRect From(PdfRectangle r)
        {
            return new XRect { Left = r.X1, Bottom = r.Y1, Right = r.X2, Top = r.Y2 };
        }
    }

    public class XColor
    {
        internal int R, G, B, A = 255;

        public void SetRgb(int Red, int Green, int Blue)
        {
            SetRgb(Red, Green, Blue, 255);
        }

        public void SetRgb(int Red, int Green, int Blue, int Alpha)
        {
            R = Red; G = Green; B = Blue; A = Alpha;
        }

        public void SetColor(XColor Color)
        {
            SetRgb(Color.R, Color.G, Color.B, Color.A);
        }
    }

    public class XTextStyle
    {
        public double HPos;
    }

    /// <summary>
    /// The drawing transform in PDF coordinates; each call acts on the result of the calls before.
    /// </summary>
    public class XTransform
    {
        internal XMatrix Matrix = XMatrix.Identity;

        public void Rotate(double Angle, double X, double Y)
        {
            Matrix.RotateAtAppend(Angle, new XPoint(X, Y));
        }

        public void Magnify(double ScaleX, double ScaleY, double X, double Y)
        {
            Matrix.ScaleAtAppend(ScaleX, ScaleY, X, Y);
        }

        public void Reset()
        {
            Matrix = XMatrix.Identity;
        }
    }

    public class Doc : IDisposable
    {
        static Doc()
        {
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new LiberationFonts();
        }

        internal PdfDocument Pdf = new PdfDocument();
        int pageNumber = 1;
        XRendering rendering;
        XEncryption encryption;
        ObjectSoup soup;
        readonly List<String> fonts = new List<String>();

        public XRect Rect = new XRect { Right = 612, Top = 792 };
        public XColor Color = new XColor();
        public XTextStyle TextStyle = new XTextStyle();
        public XTransform Transform = new XTransform();
        public int Font;
        public double FontSize = 10;

        public XRendering Rendering { get { return rendering ?? (rendering = new XRendering(this)); } }

        public XEncryption Encryption { get { return encryption ?? (encryption = new XEncryption()); } }

        public ObjectSoup ObjectSoup { get { return soup ?? (soup = new ObjectSoup(this)); } }

        public int PageCount { get { return Pdf.PageCount; } }

        public int PageNumber
        {
            get { return pageNumber; }
            set { pageNumber = value; }
        }

        internal PdfPage CurrentPage { get { return Pdf.Pages[pageNumber - 1]; } }

        /// <summary>
        /// The object id of the current page.
        /// </summary>
        public int Page { get { return CurrentPage.Reference.ObjectNumber; } }

        public int Root { get { return Pdf.Internals.Catalog.Reference.ObjectNumber; } }

        public XRect MediaBox { get { return XRect.From(CurrentPage.MediaBox); } }

        public XRect CropBox
        {
            get { return XRect.From(CurrentPage.Elements.ContainsKey("/CropBox") ? CurrentPage.CropBox : CurrentPage.MediaBox); }
        }

        public void Read(String Path, XReadOptions Options)
        {
            byte[] data = Options.ReadModule == ReadModuleType.XpsAny ? Tool.Convert(Path, "xpstopdf", "\"{0}\" \"{1}\"")
                : Options.ReadModule == ReadModuleType.GhostScript ? Tool.Convert(Path, "gs", "-q -dNOPAUSE -dBATCH -dSAFER -sDEVICE=pdfwrite -o \"{1}\" \"{0}\"")
                : File.ReadAllBytes(Path);
            Pdf = Open(data, PdfDocumentOpenMode.Modify);
            soup = null;
            pageNumber = 1;
            if (PageCount > 0) Rect = MediaBox;
        }

        /// <summary>
        /// Saves with the encryption and the metadata that were set; the document stays as it was.
        /// </summary>
        public void Save(String Path)
        {
            byte[] plain = Bytes();
            ObjectSoup.Catalog.Apply();
            MemoryStream ms = new MemoryStream();
            Pdf.Save(ms, false);
            byte[] data = ObjectSoup.Catalog.Restamp(ms.ToArray(), Pdf.Info.Producer);
            String[] arguments = encryption == null ? null : encryption.Arguments();
            if (arguments != null)
            {
                // qpdf reads the passwords from a file, one argument a line, so none needs quoting.
                String options = System.IO.Path.GetTempFileName();
                try
                {
                    File.WriteAllLines(options, arguments);
                    data = Tool.Convert(data, "qpdf", "\"{0}\" \"@" + options + "\" \"{1}\"");
                }
                finally
                {
                    File.Delete(options);
                }
            }
            File.WriteAllBytes(Path, data);
            Pdf = Open(plain, PdfDocumentOpenMode.Modify);
        }

        /// <summary>
        /// The document as a PDF file. PDFsharp saves a document only once, so it is read again
        /// from what was saved: objects are renumbered and the PDFsharp objects are new.
        /// </summary>
        internal byte[] Bytes()
        {
            MemoryStream ms = new MemoryStream();
            Pdf.Save(ms, false);
            byte[] data = ms.ToArray();
            Pdf = Open(data, PdfDocumentOpenMode.Modify);
            return data;
        }

        static PdfDocument Open(byte[] Data, PdfDocumentOpenMode Mode)
        {
            return PdfReader.Open(new MemoryStream(Data), Mode);
        }

        /// <summary>
        /// A copy opened for importing its pages into another document.
        /// </summary>
        internal PdfDocument ImportCopy()
        {
            return Open(Bytes(), PdfDocumentOpenMode.Import);
        }

        public void Clear()
        {
            Pdf = new PdfDocument();
            soup = null;
            encryption = null;
            pageNumber = 1;
        }

        public void Dispose()
        {
            Pdf.Dispose();
        }

        public void RemapPages(String Pages)
        {
            int[] order = Pages.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            List<PdfPage> keep = order.Select(n => Pdf.Pages[n - 1]).ToList();
            for (int i = 0; i < keep.Count; i++)
            {
                int from = 0;
                while (Pdf.Pages[from] != keep[i]) from++;
                Pdf.Pages.MovePage(from, i);
            }
            while (Pdf.PageCount > keep.Count) Pdf.Pages.RemoveAt(Pdf.PageCount - 1);
            pageNumber = 1;
        }

        public void Append(Doc Other)
        {
            PdfDocument source = Other.ImportCopy();
            foreach (PdfPage p in source.Pages) Pdf.AddPage(p);
        }

        /// <summary>
        /// Inserts a blank page of the current page's size before page Page and makes it current.
        /// </summary>
        public int AddPage(int Page)
        {
            PdfRectangle box = CurrentPage.MediaBox;
            PdfPage p = Pdf.InsertPage(Page - 1);
            p.MediaBox = box;
            pageNumber = Page;
            return p.Reference.ObjectNumber;
        }

        /// <summary>
        /// Joins the current page's content streams into one.
        /// </summary>
        public void Flatten()
        {
            if (PageCount == 0) return;
            PdfContents contents = CurrentPage.Contents;
            if (contents.Elements.Count > 1) contents.CreateSingleContent();
        }

        public void AddImageDoc(Doc Source, int Page, object Options)
        {
            XPdfForm form = XPdfForm.FromStream(new MemoryStream(Source.Bytes()));
            form.PageNumber = Page;
            DrawUpright(g => g.DrawImage(form, 0, 0, Rect.Width, Rect.Height), Rect.Left, Rect.Top);
        }

        public void AddImageBitmap(Bitmap Image, Boolean Transparent)
        {
            MemoryStream ms = new MemoryStream();
            if (Transparent)
            {
                Image.Save(ms, ImageFormat.Png);
            }
            else
            {
                Bitmap opaque = new Bitmap(Image.Width, Image.Height, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(opaque))
                {
                    g.Clear(System.Drawing.Color.White);
                    g.DrawImage(Image, 0, 0, Image.Width, Image.Height);
                }
                opaque.Save(ms, ImageFormat.Png);
                opaque.Dispose();
            }
            XImage image = XImage.FromStream(ms);
            DrawUpright(g => g.DrawImage(image, 0, 0, Rect.Width, Rect.Height), Rect.Left, Rect.Top);
        }

        /// <summary>
        /// Takes names such as "Helvetica-Bold"; returns 0 when no Liberation font stands for it.
        /// </summary>
        public int AddFont(String Name)
        {
            if (LiberationFonts.File(Name) == null) return 0;
            fonts.Add(Name);
            return fonts.Count;
        }

        XFont CurrentFont()
        {
            if (Font == 0) Font = AddFont("Helvetica");
            return new XFont(fonts[Font - 1], FontSize);
        }

        public double MeasureText(String Text)
        {
            XGraphics g = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
            return g.MeasureString(Text, CurrentFont()).Width;
        }

        /// <summary>
        /// One line of text, its top at Rect's top, placed across Rect by TextStyle.HPos.
        /// </summary>
        public void AddText(String Text)
        {
            XFont font = CurrentFont();
            double x = Rect.Left + (Rect.Width - MeasureText(Text)) * TextStyle.HPos;
            DrawUpright(g => g.DrawString(Text, font, new XSolidBrush(Brush()), 0, 0, XStringFormats.TopLeft), x, Rect.Top);
        }

        public void FillRect()
        {
            Draw(g => g.DrawRectangle(new XSolidBrush(Brush()), Rect.Left, Rect.Bottom, Rect.Width, Rect.Height));
        }

        PdfSharp.Drawing.XColor Brush()
        {
            return PdfSharp.Drawing.XColor.FromArgb(Color.A, Color.R, Color.G, Color.B);
        }

        /// <summary>
        /// Draws on the current page in PDF coordinates (origin bottom left) through Transform.
        /// </summary>
        void Draw(Action<XGraphics> Action)
        {
            using (XGraphics g = XGraphics.FromPdfPage(CurrentPage, XGraphicsPdfPageOptions.Append))
            {
                PdfRectangle box = CurrentPage.MediaBox;
                g.MultiplyTransform(new XMatrix(1, 0, 0, -1, -box.X1, box.Y2));
                g.MultiplyTransform(Transform.Matrix);
                Action(g);
            }
        }

        /// <summary>
        /// Draws with the origin at X, Y and the y axis pointing down the page, as XGraphics draws.
        /// </summary>
        void DrawUpright(Action<XGraphics> Action, double X, double Y)
        {
            Draw(g =>
            {
                g.TranslateTransform(X, Y);
                g.ScaleTransform(1, -1);
                Action(g);
            });
        }

        public int AddObject(String Value)
        {
            return ObjectSoup.Add(Value);
        }

        public void SetInfo(int Id, String Path, String Value)
        {
            ObjectSoup.SetInfo(Id, Path, Value);
        }

        public void SetInfo(int Id, String Path, DateTime Value)
        {
            ObjectSoup.SetInfo(Id, Path, Value);
        }
    }

    /// <summary>
    /// Maps Helvetica, Times and Courier (and Arial, Times New Roman, Courier New) to the
    /// Liberation fonts for PDFsharp.
    /// </summary>
    class LiberationFonts : IFontResolver
    {
        internal static String File(String Name)
        {
            String[] parts = Name.Split(new[] { '-', ',' }, 2);
            String family = parts[0].Replace(" ", "").ToLowerInvariant();
            String style = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
            String face = family.StartsWith("helvetica") || family == "arial" ? "Sans" : family.StartsWith("times") ? "Serif" : family.StartsWith("courier") ? "Mono" : null;
            if (face == null) return null;
            Boolean bold = style.Contains("bold");
            Boolean italic = style.Contains("italic") || style.Contains("oblique");
            return "/usr/share/fonts/truetype/liberation/Liberation" + face + "-" + (bold ? (italic ? "BoldItalic" : "Bold") : (italic ? "Italic" : "Regular")) + ".ttf";
        }

        public FontResolverInfo ResolveTypeface(String FamilyName, Boolean IsBold, Boolean IsItalic)
        {
            return new FontResolverInfo(FamilyName);
        }

        public byte[] GetFont(String FaceName)
        {
            return System.IO.File.ReadAllBytes(File(FaceName));
        }
    }

    /// <summary>
    /// Runs the external programs that the stand-in hands work to.
    /// </summary>
    static class Tool
    {
        internal static void Run(String Program, String Arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(Program, Arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                p.StandardOutput.ReadToEnd();
                String error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException(Program + " failed: " + error);
            }
        }

        /// <summary>
        /// Runs the program on Input with Arguments naming {0} the input and {1} a temporary output,
        /// and returns the output's bytes.
        /// </summary>
        internal static byte[] Convert(String Input, String Program, String Arguments)
        {
            String output = Path.GetTempFileName();
            try
            {
                Run(Program, String.Format(Arguments, Input, output));
                return File.ReadAllBytes(output);
            }
            finally
            {
                File.Delete(output);
            }
        }

        /// <summary>
        /// As Convert on a file, with Input written to a temporary file first.
        /// </summary>
        internal static byte[] Convert(byte[] Input, String Program, String Arguments)
        {
            String input = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(input, Input);
                return Convert(input, Program, Arguments);
            }
            finally
            {
                File.Delete(input);
            }
        }
    }
}
