/*
 * Stamps text onto pages of an ABCpdf Doc: a three-part header on chosen pages, or a stretched
 * translucent red watermark on every page. AddFaxHeader reads newline-separated records of
 * tab-separated cells in order; a "C" record sets layout, colour mode and font state that later
 * "H" records use, so it must precede the headers it should style. Both methods rotate the
 * transform by 90 degrees on landscape pages and reset it after each page.
 */
using System;
using WebSupergoo.ABCpdf12;

namespace PelleRo.TextProc
{
    public static class TextProcessing
    {
        public static void AddFaxHeader(Doc doc, string Header)
        {
            // These defaults apply to any "H" record seen before a "C" record.
            double PaddingFromRightMm = 22.7;
            double PaddingFromTopMm = 7.1;
            double HeightMm = 9.1;
            double SpaceBetweenSectionsMm = 2.5;
            bool Reverse = false;
            bool White = true;
            string FontName = "Helvetica-Bold";

            foreach (var line in Header.Split('\n'))
            {
                var cells = line.Split('\t');
                if (cells.Length > 0)
                {
                    if (cells[0] == "C" && cells.Length >= 7)       // header class
                    {
                        // A cell that fails to parse sets its value to 0; values are divided by
                        // 100 below, so "2270" becomes 22.7.
                        double.TryParse(cells[1], out PaddingFromRightMm);
                        double.TryParse(cells[2], out PaddingFromTopMm);
                        double.TryParse(cells[3], out HeightMm);
                        Reverse = (cells[4] == "1");
                        White = (cells[5] == "1");
                        FontName = cells[6];
                        PaddingFromRightMm /= 100.0;
                        PaddingFromTopMm /= 100.0;
                        HeightMm /= 100.0;

                        doc.Font = doc.AddFont(FontName);
                        // AddFont returning 0 means failure; if the fallback also fails, continue
                        // skips setting the font size for this record.
                        if (doc.Font == 0)
                        {
                            doc.Font = doc.AddFont("Helvetica-Bold");
                            if (doc.Font == 0)
                                continue;
                        }
                        
                        // The size is truncated, so a height of 9.1 gives font size 9.
                        doc.FontSize = (int)HeightMm;
                    }
                    if (cells[0] == "H" && cells.Length >= 5)      // page header
                    {
                        int PageNumber;
                        int.TryParse(cells[1], out PageNumber);
                        string HeaderLeft = cells[2], HeaderCenter = cells[3], HeaderRight = cells[4];
                        // An unparsable page number becomes 0 and, like any number outside 1 to
                        // PageCount, skips the record.
                        if (PageNumber > 0 && PageNumber <= doc.PageCount)
                        {
                            doc.PageNumber = PageNumber;
                            
                            bool IsLandscape = doc.MediaBox.Width > doc.MediaBox.Height;
                            // Width and height are swapped for landscape so layout is computed in
                            // the frame that the 90-degree rotation below maps onto the page.
                            double PageWidth = IsLandscape ? doc.MediaBox.Height : doc.MediaBox.Width;
                            double PageHeight = IsLandscape ? doc.MediaBox.Width : doc.MediaBox.Height;
                            double Y = (IsLandscape ? 0 : PageHeight) - PaddingFromTopMm - HeightMm;
                            double HeaderLeftWidth = doc.MeasureText(HeaderLeft);
                            double HeaderRightWidth = doc.MeasureText(HeaderRight);
                            // The centre gets whatever is left; with page width 612, left text
                            // 100, right text 80, padding 22.7 and gap 2.5 it is 612 - 180 - 50.4
                            // = 381.6.
                            double HeaderCenterWidth = PageWidth - HeaderLeftWidth - HeaderRightWidth - (PaddingFromRightMm + SpaceBetweenSectionsMm) * 2; 
                            double HeaderLeftX = PaddingFromRightMm;
                            double HeaderRightX = PageWidth - PaddingFromRightMm - HeaderRightWidth;
                            double HeaderCenterX = HeaderLeftX + HeaderLeftWidth + SpaceBetweenSectionsMm;

                            if (IsLandscape)
                                doc.Transform.Rotate(90, 0, 0);

                            // The background box starts one gap left of the left text and is one
                            // unit taller than the text.
                            doc.Rect.SetRect(HeaderLeftX - SpaceBetweenSectionsMm, Y, PageWidth - (PaddingFromRightMm - SpaceBetweenSectionsMm) * 2, HeightMm + 1);
                            // Reverse draws white text on a black box; otherwise text is black, on
                            // a white filled box only when White is false.
                            if(Reverse)
                            {
                                doc.Color.SetRgb(0, 0, 0);
                                doc.FillRect();
                                doc.Color.SetRgb(255, 255, 255);
                            }
                            else
                            {
                                if (!White)
                                {
                                    doc.Color.SetRgb(255, 255, 255);
                                    doc.FillRect();
                                }
                                doc.Color.SetRgb(0, 0, 0);
                            }
                            doc.TextStyle.HPos = 0;
                            doc.Rect.SetRect(HeaderLeftX, Y, HeaderLeftWidth, HeightMm);
                            doc.AddText(HeaderLeft);
                            doc.TextStyle.HPos = 0.5;
                            doc.Rect.SetRect(HeaderCenterX, Y, HeaderCenterWidth, HeightMm);
                            doc.AddText(HeaderCenter);
                            doc.TextStyle.HPos = 1;
                            doc.Rect.SetRect(HeaderRightX, Y, HeaderRightWidth, HeightMm);
                            doc.AddText(HeaderRight);
                            // Alignment and transform are restored so the next record starts
                            // unrotated and left aligned; font and size persist.
                            doc.TextStyle.HPos = 0;
                            doc.Transform.Reset();
                        }
                    }
                }

            }
        }

        public static void AddDemoWatermark(Doc doc, string text)
        {
            doc.Font = doc.AddFont("Helvetica");
            doc.FontSize = 50;
            XColor color = new XColor();
            // The fourth argument gives the red a partial alpha so page content shows through.
            color.SetRgb(255, 0, 0, 48);
            double MarginYmm = 18, MarginXmm = 30;
            for (int i = 1; i <= doc.PageCount; i++)
            {
                doc.PageNumber = i;
                bool IsLandscape = doc.MediaBox.Width > doc.MediaBox.Height;
                double PageWidth = IsLandscape ? doc.MediaBox.Height : doc.MediaBox.Width;
                double PageHeight = IsLandscape ? doc.MediaBox.Width : doc.MediaBox.Height;
                double Y = IsLandscape ? - PageHeight + MarginYmm : MarginYmm;
                double X = MarginXmm;

                double textWidth = doc.MeasureText(text);
                // The ratio stretches the text horizontally to fill the width between margins;
                // width 612, margins 30 and text width 300 give 552 / 300 = 1.84.
                double ratio = (PageWidth - MarginXmm * 2) / textWidth;
                doc.Rect.SetRect(X, Y, PageWidth - MarginXmm * 2, doc.FontSize);
                // Magnifying about (X, Y) scales only horizontally and keeps the rectangle's
                // corner fixed.
                doc.Transform.Magnify(ratio, 1, X, Y);
                
                if (IsLandscape) 
                    doc.Transform.Rotate(90, 0, 0);

                doc.Color.SetColor(color);
                doc.AddText(text);
                // Resetting per page stops the scaling and rotation from compounding on the next
                // page.
                doc.Transform.Reset();
            }
        }
    }
}
