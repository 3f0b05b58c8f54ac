/*
 * Shrinks a PDF in one pass as soon as the object is constructed: images are recompressed with one
 * resolution and quality shared by colour, grey and monochrome images, and fonts are unembedded.
 * The handler runs for each processed object and cancels font objects that are symbolic or whose
 * name contains one of a list of symbol or barcode names, so their processing is skipped.
 */
using System;
using WebSupergoo.ABCpdf12;
using WebSupergoo.ABCpdf12.Operations;
using WebSupergoo.ABCpdf12.Objects;

namespace PelleRo.Parse
{
    public class ParseReduce
    {
        public ParseReduce(Doc doc, bool CompressImages, int Dpi, int Quality)
        {
            ReduceSizeOperation rso = new ReduceSizeOperation(doc);
            rso.ProcessingObject += new ProcessingObjectEventHandler(ReduceSizeProcessing);
            rso.CompressImages = CompressImages;
            rso.RefactorImages = true;

            rso.ColorImageDpi = Dpi;
            rso.ColorImageQuality = Quality;

            rso.GrayImageDpi = Dpi;
            rso.GrayImageQuality = Quality;

            rso.MonochromeImageDpi = Dpi;
            rso.MonochromeImageQuality = Quality;

            rso.UnembedComplexFonts = true;
            rso.UnembedCorruptFonts = true;
            rso.UnembedSimpleFonts = true;
            rso.UnembedUnusualFonts = false;

            rso.Compact(true);
        }

        private void ReduceSizeProcessing(object sender, ProcessingObjectEventArgs args)
        {
            // Names match as case-insensitive substrings of BaseFont, so "Code128" also matches
            // any longer name containing it.
            String[] Unusual = { "SymbolMT", "Webdings", "Wingdings", "BookshelfSymbolSeven", "Marlett", "MSReferenceSpecialty", "MSOutlook", "MT-Extra", "3of9", "Code39", "Code128", "c39", "c128" };
            if (args.Info.SourceType == ProcessingSourceType.FontObject)
            {
                FontObject f = args.Object as FontObject;
                if (f != null)
                {
                    if (((FontObject.FontFlags)(f.Flags)).HasFlag(FontObject.FontFlags.Symbolic))
                    {
                        args.Cancel = true;
                        return;
                    }
                    else
                    {
                        foreach (String s in Unusual)
                        {
                            if (f.BaseFont.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                args.Cancel = true;
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}
