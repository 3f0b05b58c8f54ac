using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using WebSupergoo.ABCpdf12;
using WebSupergoo.ABCpdf12.Operations;

namespace PelleRo.Redaction
{
    public static class FineRedaction
    {
        /// <summary>
        /// Removes exactly the glyphs of the fragments from the content streams that draw them. Each
        /// removed glyph becomes a TJ adjustment of its own advance, so every other glyph keeps its
        /// place.
        /// </summary>
        public static void RedactCharacters(Doc doc, List<TextFragment> Fragments)
        {
            foreach (IGrouping<PdfDictionary, TextFragment> owner in Fragments.GroupBy(f => f.Owner))
            {
                CSequence content = ReadContent(owner.Key);
                // From the last operator back, so that inserted operators move no index still to come.
                foreach (IGrouping<int, TextFragment> op in owner.GroupBy(f => f.Operator).OrderByDescending(g => g.Key))
                {
                    Redact(content, op.Key, op.GroupBy(f => f.Glyph).ToDictionary(g => g.Key, g => g.First()));
                }
                WriteContent(owner.Key, content);
            }
        }

        static void Redact(CSequence Content, int Index, Dictionary<int, TextFragment> Glyphs)
        {
            COperator op = (COperator)Content[Index];
            int length = Glyphs.Values.First().CodeLength;
            CArray array = new CArray();
            int glyph = 0;
            foreach (CObject item in Shown(op))
            {
                CString s = item as CString;
                if (s == null)
                {
                    array.Add(item);
                    continue;
                }
                String kept = "";
                for (int b = 0; b + length <= s.Value.Length; b += length, glyph++)
                {
                    TextFragment removed;
                    if (!Glyphs.TryGetValue(glyph, out removed))
                    {
                        kept += s.Value.Substring(b, length);
                        continue;
                    }
                    if (kept.Length > 0) array.Add(new CString { Value = kept, CStringType = s.CStringType });
                    kept = "";
                    array.Add(new CReal { Value = -removed.Advance });
                }
                if (kept.Length > 0) array.Add(new CString { Value = kept, CStringType = s.CStringType });
            }

            COperator tj = OpCodes.OperatorFromName("TJ");
            tj.Operands.Add(array);
            Content[Index] = tj;
            // ' and " move to the next line first, and " sets the word and character spacing.
            if (op.Name == "'" || op.Name == "\"") Content.Insert(Index, OpCodes.OperatorFromName("T*"));
            if (op.Name == "\"")
            {
                COperator tc = OpCodes.OperatorFromName("Tc");
                tc.Operands.Add(op.Operands[1]);
                Content.Insert(Index, tc);
                COperator tw = OpCodes.OperatorFromName("Tw");
                tw.Operands.Add(op.Operands[0]);
                Content.Insert(Index, tw);
            }
        }

        /// <summary>
        /// What a text operator shows: its TJ array's strings and adjustments, or its one string.
        /// </summary>
        internal static IEnumerable<CObject> Shown(COperator Op)
        {
            CObject last = Op.Operands[Op.Operands.Count - 1];
            return last is CArray ? (IEnumerable<CObject>)last : new[] { last };
        }

        /// <summary>
        /// The content of a page or of a form XObject.
        /// </summary>
        internal static CSequence ReadContent(PdfDictionary Owner)
        {
            PdfPage page = Owner as PdfPage;
            return page != null ? ContentReader.ReadContent(page) : ContentReader.ReadContent(Owner.Stream.UnfilteredValue);
        }

        internal static void WriteContent(PdfDictionary Owner, CSequence Content)
        {
            PdfPage page = Owner as PdfPage;
            if (page != null)
            {
                page.Contents.ReplaceContent(Content);
                return;
            }
            Owner.Stream.Value = Content.ToContent();
            Owner.Elements.Remove("/Filter");
            Owner.Elements.Remove("/DecodeParms");
        }
    }
}
