using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;
using WebSupergoo.ABCpdf12;
using WebSupergoo.ABCpdf12.Operations;

namespace PelleRo.Redaction
{
    /// <summary>
    /// Removes the fonts that no remaining text draws with and that were not kept: their font
    /// resources and the operators that select them. Kept fonts are known by their base font
    /// name, which stays the same when the document is read again.
    /// </summary>
    public class FontTracker
    {
        readonly Doc doc;
        readonly HashSet<String> kept = new HashSet<String>();

        public FontTracker(Doc doc)
        {
            this.doc = doc;
        }

        public void Keep(TextFragment Fragment)
        {
            if (Fragment.Font != null) kept.Add(Fragment.Font.BaseFont);
        }

        /// <summary>
        /// Purges the form XObjects of every page.
        /// </summary>
        public void PurgeForm()
        {
            HashSet<PdfDictionary> forms = new HashSet<PdfDictionary>();
            foreach (PdfPage page in Pages())
            {
                CollectForms(page.Resources, forms);
            }
            foreach (PdfDictionary form in forms)
            {
                Purge(form, form.Elements.GetDictionary("/Resources"));
            }
        }

        /// <summary>
        /// Purges every page.
        /// </summary>
        public void Purge()
        {
            foreach (PdfPage page in Pages())
            {
                Purge(page, page.Resources);
            }
        }

        IEnumerable<PdfPage> Pages()
        {
            return Enumerable.Range(1, doc.PageCount).Select(n => doc.ObjectSoup.Catalog.Pages.GetPage(n).Dict);
        }

        static void CollectForms(PdfDictionary Resources, HashSet<PdfDictionary> Forms)
        {
            PdfDictionary xobjects = Resources == null ? null : Resources.Elements.GetDictionary("/XObject");
            if (xobjects == null) return;
            foreach (String name in xobjects.Elements.Keys)
            {
                PdfDictionary form = xobjects.Elements.GetDictionary(name);
                if (form != null && form.Elements.GetName("/Subtype") == "/Form" && Forms.Add(form))
                    CollectForms(form.Elements.GetDictionary("/Resources"), Forms);
            }
        }

        void Purge(PdfDictionary Owner, PdfDictionary Resources)
        {
            PdfDictionary fonts = Resources == null ? null : Resources.Elements.GetDictionary("/Font");
            if (fonts == null) return;
            CSequence content = FineRedaction.ReadContent(Owner);

            // The font names that some text-showing operator still draws a glyph with.
            HashSet<String> used = new HashSet<String>();
            String font = null;
            foreach (COperator op in content.OfType<COperator>())
            {
                if (op.Name == "Tf") font = ((CName)op.Operands[0]).Name;
                else if (ShowsText(op) && font != null && Draws(op)) used.Add(font);
            }

            List<String> purged = fonts.Elements.Keys.Where(name => !used.Contains(name) && !kept.Contains(fonts.Elements.GetDictionary(name).Elements.GetName("/BaseFont").TrimStart('/'))).ToList();
            if (purged.Count == 0) return;
            foreach (String name in purged)
            {
                fonts.Elements.Remove(name);
            }
            // The operators that select a purged font go, and so do the text operators under it,
            // which draw no glyph any more.
            List<int> removed = new List<int>();
            font = null;
            for (int i = 0; i < content.Count; i++)
            {
                COperator op = content[i] as COperator;
                if (op == null) continue;
                if (op.Name == "Tf") font = ((CName)op.Operands[0]).Name;
                if (purged.Contains(font) && (op.Name == "Tf" || ShowsText(op))) removed.Add(i);
            }
            for (int i = removed.Count - 1; i >= 0; i--)
            {
                content.RemoveAt(removed[i]);
            }
            FineRedaction.WriteContent(Owner, content);
        }

        static Boolean ShowsText(COperator Op)
        {
            return Op.Name == "Tj" || Op.Name == "TJ" || Op.Name == "'" || Op.Name == "\"";
        }

        static Boolean Draws(COperator Op)
        {
            return FineRedaction.Shown(Op).OfType<CString>().Any(s => s.Value.Length > 0);
        }
    }
}
