// Stand-in for ABCpdf 12's object layer (WebSupergoo.ABCpdf12.Objects) over PDFsharp's objects:
// the catalog's pages, fonts and XMP metadata, new objects and values set by path.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace WebSupergoo.ABCpdf12.Objects
{
    public class ObjectSoup
    {
        internal readonly Doc Doc;
        readonly Dictionary<int, PdfDictionary> aliases = new Dictionary<int, PdfDictionary>();

        public Catalog Catalog { get; private set; }

        internal ObjectSoup(Doc Doc)
        {
            this.Doc = Doc;
            Catalog = new Catalog(this);
        }

        internal PdfDocument Pdf { get { return Doc.Pdf; } }

        internal PdfObject this[int Id]
        {
            get
            {
                PdfDictionary alias;
                if (aliases.TryGetValue(Id, out alias)) return alias;
                return Pdf.Internals.GetObject(new PdfObjectID(Id));
            }
        }

        internal int Add(String Value)
        {
            PdfObject item = (PdfObject)Parse(Value);
            Pdf.Internals.AddObject(item);
            return item.Reference.ObjectNumber;
        }

        /// <summary>
        /// Sets "/Key:Type" of object Id: Ref (an object id), Text, Name, or with no type a value
        /// in PDF syntax. Id -1 is the trailer, whose /Info makes that object the document's Info.
        /// </summary>
        internal void SetInfo(int Id, String Path, Object Value)
        {
            String[] parts = Path.Split(':');
            String key = parts[0];
            String type = parts.Length > 1 ? parts[1] : "";
            if (Id == -1 && key == "/Info")
            {
                aliases[int.Parse((String)Value)] = Pdf.Info;
                return;
            }
            PdfDictionary target = (PdfDictionary)this[Id];
            if (Value is DateTime)
                target.Elements.SetDateTime(key, (DateTime)Value);
            else if (type == "Text")
                target.Elements.SetString(key, (String)Value);
            else if (type == "Name")
                target.Elements.SetName(key, "/" + Value);
            else if (type == "Ref")
                target.Elements.SetReference(key, this[int.Parse((String)Value)]);
            else
                target.Elements[key] = Parse((String)Value);
            if (target == Pdf.Info && key == "/Producer") Catalog.Producer = (String)Value;
        }

        /// <summary>
        /// Parses the PDF syntax that the code writes: dictionaries, arrays, names, numbers, null
        /// and object references, which are tied to the objects themselves.
        /// </summary>
        PdfItem Parse(String Value)
        {
            List<String> tokens = Regex.Matches(Value, @"<<|>>|\[|\]|/[^\s/\[\]<>]*|[^\s/\[\]<>]+").Cast<Match>().Select(m => m.Value).ToList();
            int pos = 0;
            return Parse(tokens, ref pos);
        }

        PdfItem Parse(List<String> Tokens, ref int Pos)
        {
            String t = Tokens[Pos++];
            if (t == "[")
            {
                PdfArray array = new PdfArray(Pdf);
                while (Tokens[Pos] != "]") array.Elements.Add(Parse(Tokens, ref Pos));
                Pos++;
                return array;
            }
            if (t == "<<")
            {
                PdfDictionary dict = new PdfDictionary(Pdf);
                while (Tokens[Pos] != ">>")
                {
                    String key = Tokens[Pos++];
                    dict.Elements[key] = Parse(Tokens, ref Pos);
                }
                Pos++;
                return dict;
            }
            if (t.StartsWith("/")) return new PdfName(t);
            if (t == "null") return PdfNull.Value;
            if (t == "true" || t == "false") return new PdfBoolean(t == "true");
            if (Pos + 1 < Tokens.Count && Tokens[Pos + 1] == "R")
            {
                Pos += 2;
                return this[int.Parse(t)].Reference;
            }
            int n;
            if (int.TryParse(t, out n)) return new PdfInteger(n);
            return new PdfReal(double.Parse(t, CultureInfo.InvariantCulture));
        }
    }

    public class Catalog
    {
        readonly ObjectSoup soup;
        internal String Producer;

        public Pages Pages { get; private set; }

        public Metadata Metadata { get; set; }

        internal Catalog(ObjectSoup Soup)
        {
            soup = Soup;
            Pages = new Pages(Soup);
        }

        /// <summary>
        /// Every font object of the document, descendant fonts aside.
        /// </summary>
        public IEnumerable<FontObject> GetFonts()
        {
            return soup.Pdf.Internals.GetAllObjects().OfType<PdfDictionary>()
                .Where(d => d.Elements.GetName("/Type") == "/Font" && !d.Elements.GetName("/Subtype").StartsWith("/CIDFont"))
                .Select(d => new FontObject(d)).ToList();
        }

        /// <summary>
        /// Writes the metadata into the document's Info, from which PDFsharp writes the XMP.
        /// </summary>
        internal void Apply()
        {
            if (Metadata == null) return;
            PdfDictionary.DictionaryElements info = soup.Pdf.Info.Elements;
            info.SetString("/Title", Metadata.InfoTitle);
            info.SetString("/Subject", Metadata.InfoSubject);
            info.SetString("/Author", Metadata.InfoAuthor);
            info.SetString("/Keywords", Metadata.InfoKeywords);
            info.SetString("/Creator", Metadata.InfoCreator);
            info.SetString("/CreationDate", Metadata.InfoCreationDate);
            info.SetString("/ModDate", Metadata.InfoModDate);
            info.SetString("/Producer", Metadata.InfoProducer);
            Producer = Metadata.InfoProducer;
        }

        /// <summary>
        /// The open action, page layout and page mode as pdfmarks, with which Ghostscript writes
        /// them into the files it makes. The open action names its page by number.
        /// </summary>
        internal String OpenMarks()
        {
            PdfDictionary.DictionaryElements catalog = soup.Pdf.Internals.Catalog.Elements;
            String view = "", marks = "";
            PdfArray action = catalog["/OpenAction"] as PdfArray;
            if (action != null && action.Elements.Count > 0)
            {
                int page = soup.Pdf.Pages.Cast<PdfPage>().ToList().FindIndex(p => p.Reference.ObjectNumber == action.Elements.GetReference(0).ObjectNumber);
                view = " /Page " + Math.Max(page + 1, 1) + " /View [ " + String.Join(" ", action.Elements.Skip(1)) + " ]";
            }
            String mode = catalog.GetName("/PageMode");
            if (view != "" || mode != "") marks += "[" + (mode != "" ? " /PageMode " + mode : "") + view + " /DOCVIEW pdfmark\n";
            String layout = catalog.GetName("/PageLayout");
            if (layout != "") marks += "[ {Catalog} << /PageLayout " + layout + " >> /PUT pdfmark\n";
            return marks;
        }

        /// <summary>
        /// PDFsharp writes its own name into the Producer; this puts back the one that was set, in
        /// the Info dictionary and the XMP, padded with spaces so that no offset moves.
        /// </summary>
        internal byte[] Restamp(byte[] Data, String Written)
        {
            if (Producer == null || Written == Producer) return Data;
            Encoding latin = Encoding.GetEncoding(28591);
            String text = latin.GetString(Data);
            const String tag = "</pdf:Producer>";
            foreach (String form in new[] { "(" + Escape(Written) + ")", "(" + Written + ")", ">" + Written + tag })
            {
                String wanted = form[0] == '(' ? "(" + Escape(Producer) + ")" : ">" + Producer + tag;
                if (wanted.Length <= form.Length) text = text.Replace(form, wanted + new String(' ', form.Length - wanted.Length));
            }
            return latin.GetBytes(text);
        }

        static String Escape(String Text)
        {
            return Text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }

    public class Pages
    {
        readonly ObjectSoup soup;

        internal Pages(ObjectSoup Soup)
        {
            soup = Soup;
        }

        public Page GetPage(int Number)
        {
            return Number >= 1 && Number <= soup.Pdf.PageCount ? new Page(soup.Pdf.Pages[Number - 1]) : null;
        }
    }

    public class Page
    {
        public readonly PdfPage Dict;

        internal Page(PdfPage Page)
        {
            Dict = Page;
        }

        public int Rotation { get { return Dict.Rotate; } }
    }

    public class FontObject
    {
        [Flags]
        public enum FontFlags { FixedPitch = 1, Serif = 2, Symbolic = 4, Script = 8, Nonsymbolic = 32, Italic = 64 }

        internal readonly PdfDictionary Dict;

        internal FontObject(PdfDictionary Dict)
        {
            this.Dict = Dict;
        }

        /// <summary>
        /// The base font's name as the file writes it, without the slash.
        /// </summary>
        public String BaseFont { get { return Dict.Elements.GetName("/BaseFont").TrimStart('/'); } }

        internal PdfDictionary Descriptor
        {
            get
            {
                PdfArray descendants = Dict.Elements.GetArray("/DescendantFonts");
                PdfDictionary font = descendants != null ? (PdfDictionary)((PdfReference)descendants.Elements[0]).Value : Dict;
                return font.Elements.GetDictionary("/FontDescriptor");
            }
        }

        public int Flags { get { return Descriptor == null ? 0 : Descriptor.Elements.GetInteger("/Flags"); } }

        public override Boolean Equals(Object Other)
        {
            FontObject f = Other as FontObject;
            return f != null && f.Dict == Dict;
        }

        public override int GetHashCode()
        {
            return Dict.GetHashCode();
        }
    }

    /// <summary>
    /// The XMP metadata of the saved file, written by PDFsharp from these values.
    /// </summary>
    public class Metadata
    {
        public String InfoTitle = "", InfoSubject = "", InfoAuthor = "", InfoKeywords = "", InfoCreator = "", InfoProducer = "", InfoCreationDate = "", InfoModDate = "";

        public Metadata(ObjectSoup Soup)
        {
        }
    }
}
