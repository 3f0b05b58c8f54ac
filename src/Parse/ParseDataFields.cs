/*
 * Extracts embedded field markers and text set in a marker font from each page of a PDF, records
 * them as tab-separated lines, and removes those characters from the page. The constructor does
 * all the work: for each page it appends a P line through AddPageField, calls Find to collect the
 * fragments to remove, passes them to FineRedaction.RedactCharacters and flattens the page; after
 * the last page PurgeFonts runs. Find marks characters in a per-character array, and
 * ProcessDataField and ProcessFontFields turn marked runs into F lines through AddDataField,
 * appended to DataFields. PrevContent and PurgeKeepFragments carry state from page to page, and
 * WriteDataFields saves the text afterwards.
 */
using PelleRo.Redaction;
using System;
using System.IO;
using System.Collections.Generic;
using WebSupergoo.ABCpdf12;
using WebSupergoo.ABCpdf12.Objects;
using WebSupergoo.ABCpdf12.Operations;

namespace PelleRo.Parse
{
    public class ParseDataFields
    {
        public Doc doc;
        public bool FontUsed = false;
        public bool  PurgeFont = true;
        public String FontName = "ActiveFax";
        public char FieldStart = '@';
        public char FieldEnd = '@';
        /// <summary>
        /// Separator between the values of each output line.
        /// </summary>
        public String Del = "\t";
        /// <summary>
        /// Accumulated output: one P line per page and one F line per field, each ended by CR LF.
        /// </summary>
        public String DataFields = "";
        /// <summary>
        /// Last fax or e-mail value found in marker-font text, kept across pages to decide when a
        /// split field is inserted.
        /// </summary>
        private string PrevContent = "";
        /// <summary>
        /// Fragments in other fonts, gathered on pages that use the marker font, which PurgeFonts
        /// passes to the font tracker to keep.
        /// </summary>
        private List<TextFragment> PurgeKeepFragments = new List<TextFragment>();

        /// <summary>
        /// Runs the whole parse at once, so DataFields is complete and the document already
        /// redacted when the constructor returns.
        /// </summary>
        public ParseDataFields(Doc doc, String FontName, bool PurgeFont, Char FieldStart, Char FieldEnd)
        {
            this.doc = doc;
            this.FontName = FontName;
            this.PurgeFont = PurgeFont;
            this.FieldStart = FieldStart;
            this.FieldEnd = FieldEnd;
            DoParseDataFields();
        }

        private void DoParseDataFields()
        {
            // Set before the page loop because Find consults it for every page.
            FontUsed = CheckFontUsed();

            for (int Page = 1; Page <= doc.PageCount; Page++)
            {
                AddPageField(Page);

                doc.PageNumber = Page;
                List<TextFragment> RedactFragments = Find(Page);
                FineRedaction.RedactCharacters(doc, RedactFragments);

                doc.Flatten();
            }
            PurgeFonts();
        }

        /// <summary>
        /// Returns the fragments of one page that belong to fields or marker-font text. Each
        /// character of the extracted text gets a CharFragment holding the fragments Select returns
        /// for it, plus flags for being found and for being part of a marker field.
        /// </summary>
        private List <TextFragment> Find(int Page)
        {
            List<TextFragment> Fragments = new List<TextFragment>();

            TextOperation op = new TextOperation(doc);
            op.Hyphenation = false;
            op.Substitutions.Add('ﬂ', "");
            op.WordAffinity = 0.15;
            op.PageContents.AddPages(Page);
            String text = op.GetText();
            if (text.Length == 0) return Fragments;
            CharFragment[] charfragments = new CharFragment[text.Length];
            double MinFontSize = 1000;

            for (int i = 0; i < text.Length; i++)
            {
                charfragments[i].Found = false;
                charfragments[i].Field = false;
                charfragments[i].fragments = new List<TextFragment>();
                charfragments[i].fragments.AddRange(op.Select(i, 1));
                for (int j = 0; j < charfragments[i].fragments.Count; j++)
                {
                    MinFontSize = (charfragments[i].fragments[j].FontSize < MinFontSize) ? charfragments[i].fragments[j].FontSize : MinFontSize;
                }
            }

            // Very small text is extracted again with a larger word affinity graded by the
            // smallest font size: a smallest size of 1.5 gives 0.30, anything below 0.90 gives
            // 1.0. The character array is rebuilt because the text and its indices can change.
            if (MinFontSize < 2.90)
            {
                op.WordAffinity = (MinFontSize < 0.90) ? 1.0 : (MinFontSize < 1.40) ? 0.45 : (MinFontSize < 1.90) ? 0.30 : (MinFontSize < 2.40) ? 0.25 : 0.20;
                text = op.GetText();
                if (text.Length == 0) return Fragments;
                charfragments = new CharFragment[text.Length];
                for (int i = 0; i < text.Length; i++)
                {
                    charfragments[i].Found = false;
                    charfragments[i].Field = false;
                    charfragments[i].fragments = new List<TextFragment>();
                    charfragments[i].fragments.AddRange(op.Select(i, 1));
                }
            }

            // FieldID is the length budget of the open field, ForceFieldEnd and FieldSep handle
            // address values that contain the end character, and CheckFontFields turns off label
            // parsing of marker-font text once any explicit field has been seen on the page.
            bool FieldStartFound = false;
            int FieldStartPosition = 0;
            int FieldID = 256;
            bool ForceFieldEnd = false;
            bool FieldSep = false;
            bool CheckFontFields = true;

            for (int i = 0; i < text.Length; i++)
            {
                if (!FieldStartFound)
                {
                    // A field starts at FieldStart followed by F or f and three digits, for
                    // example "@F211"; the digits give the field number.
                    if ((i + 4 < text.Length) && text[i] == FieldStart && (text[i + 1] == 'F' || text[i + 1] == 'f') && ((text[i + 2] >= '0' && text[i + 2] <= '9') && (text[i + 3] >= '0' && text[i + 3] <= '9') && (text[i + 4] >= '0' && text[i + 4] <= '9')))
                    {
                        CheckFontFields = false;
                        FieldStartFound = true;
                        FieldStartPosition = i;
                        int ValFieldID = ((text[i + 2] - '0') * 100) + ((text[i + 3] - '0') * 10) + (text[i + 4] - '0');
                        // Fields 316, 317, 603, 604 and 606 may run up to 8192 characters; any
                        // other field is dropped once 266 characters pass without an end.
                        FieldID = (ValFieldID == 316 || ValFieldID == 317 || ValFieldID == 603 || ValFieldID == 604 || ValFieldID == 606) ? 8192 : 256;
                        ForceFieldEnd = false;
                        FieldSep = false;

                        // For fields 111, 212 and 607 the text ahead is checked for an address
                        // shape: an '@' within 1 to 64 characters after the digits followed by a
                        // letter or digit, then a '.' within 64 characters followed by a letter or
                        // digit, then FieldEnd within 64 characters. If found, the '@' inside the
                        // value must not close the field.
                        switch (ValFieldID)
                        {
                            case 111:
                            case 212:
                            case 607:
                                {
                                    int TempPos = i + 4;
                                    int NamePos = text.IndexOf("@", TempPos + 1);
                                    if (NamePos != -1 && NamePos - TempPos - 1 >= 1 && NamePos - TempPos - 1 <= 64 && NamePos + 1 < text.Length && Char.IsLetterOrDigit(text[NamePos + 1]))
                                    {
                                        int DomainPos = text.IndexOf(".", NamePos + 1);
                                        if (DomainPos != -1 && DomainPos - NamePos - 1 >= 1 && DomainPos - NamePos - 1 <= 64 && DomainPos + 1 < text.Length && Char.IsLetterOrDigit(text[DomainPos + 1]))
                                        {
                                            int EndPos = text.IndexOf(FieldEnd, DomainPos + 1);
                                            if (EndPos != -1 && EndPos - DomainPos - 1 >= 1 && EndPos - DomainPos - 1 <= 64)
                                            {
                                                ForceFieldEnd = true;
                                                FieldSep = false;
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
                else
                {
                    if (ForceFieldEnd && !FieldSep && text[i] == FieldEnd && (i + 1) < text.Length)
                    {
                        FieldSep = true;
                    }
                    else if ((text[i] == FieldEnd && text[i - 1] != '\\' && text[i - 1] != '%') || ((i + 1) == text.Length))
                    {
                        ProcessDataField(text, charfragments, FieldStartPosition, i, Page);
                        FieldStartFound = false;
                    }
                    else if (ForceFieldEnd && FieldSep)
                    {
                        if (text[i] == ',' || text[i] == ';')
                        {
                            FieldSep = false;
                        }
                    }

                    // An open field longer than its budget is abandoned and its characters stay
                    // unmarked.
                    if ((i - FieldStartPosition) > (FieldID + 10))
                    {
                        FieldStartFound = false;
                    }
                }
            }

            // Runs after the explicit scan, so only characters not already in a field are
            // considered as marker-font text.
            if (FontUsed)
            {
                ProcessFontFields(text, charfragments, Page, CheckFontFields);
                ProcessFontKeep(text, charfragments, op);
            }

            // Every fragment of a marked character goes to the result, and these are what gets
            // redacted from the page.
            for (int i = 0; i < text.Length; i++)
            {
                if (charfragments[i].Found)
                {
                    Fragments.AddRange(charfragments[i].fragments);
                }
            }
            return Fragments;
        }

        /// <summary>
        /// Marks StartPos..EndPos inclusive as found and builds the field text, leaving out control
        /// characters such as line breaks from the extraction.
        /// </summary>
        private void ProcessDataField(string text, CharFragment[] charfragments, int StartPos, int EndPos, int Page)
        {
            string Field = "";
            for (int i = StartPos; i <= EndPos; i++)
            {
                charfragments[i].Found = true;
                charfragments[i].Field = true;
                if (text[i] >= 32)
                {
                    Field += text[i].ToString();
                }
            }
            AddDataField(Field, charfragments, StartPos, EndPos, Page);
        }

        /// <summary>
        /// Collects the unmarked characters drawn in a font whose name begins with FontName into
        /// dataString, keeping in posarray the text index of each. These characters are marked for
        /// redaction in every case; F lines come only when CheckFontFields is true.
        /// </summary>
        private void ProcessFontFields(string text, CharFragment[] charfragments, int Page, bool CheckFontFields)
        {
            string dataString = "";
            List<int> posarray = new List<int>();
            for (int i = 0; i < text.Length; i++)
            {
                if (!charfragments[i].Found)
                {
                    foreach (TextFragment f in charfragments[i].fragments)
                    {
                        if (f.Font != null && f.Font.BaseFont.IndexOf(FontName, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            charfragments[i].Found = true;
                            dataString += text[i].ToString();
                            posarray.Add(i);
                            break;
                        }
                    }
                }
            }

            if (!CheckFontFields || dataString.Length == 0) return;
            bool CheckFontFieldNames = true;
            // Each entry is a label and the field number it maps to, split at '#'; combined with a
            // separator below, a label such as "FAX:" or "FAX =" introduces a value.
            string[] PrefixName = { "SENDER#101", "ABSENDER#101", "NAME#201", "RECIPIENT#201", "EMPFÄNGER#201", "FAX#211", "FAXNUMBER#211", "NUMBER#211", "FAXNUMMER#211", "NUMMER#211", "MAIL#212", "EMAIL#212", "E-MAIL#212", "COVERPAGE#305", "DECKBLATT#305", "OVERLAY#306", "FORMULAR#306", "SUBJECT#307", "BETREFF#307", "USER#311", "BENUTZER#311", "NEW#299", "NEU#299", "DIALOG#501", "WINDOW#501", "FENSTER#501", "SPLIT#599", "TRENNEN#599" };
            string[] PrefixSep = { ":", "=", " :", " =" };
            List<string> PrefixList = new List<string>();
            List<string> PrefixFieldIDList = new List<string>();
            // Only label and separator pairs present somewhere in dataString enter PrefixList, so
            // the scan compares against a short list.
            foreach (String s1 in PrefixName)
            {
                String[] Prefix = s1.Split('#');
                foreach (String s2 in PrefixSep)
                {
                    if (dataString.IndexOf(Prefix[0] + s2, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        PrefixList.Add(Prefix[0] + s2);
                        PrefixFieldIDList.Add(Prefix[1]);
                    }
                }
            }

            if (PrefixList.Count > 0)
            {
                int ContentFieldCounter = 0;
                for (int i = 0; i < dataString.Length; i++)
                {
                    String prefix = dataString.Substring(i);
                    for (int j = 0; j < PrefixList.Count; j++)
                    {
                        if (prefix.StartsWith(PrefixList[j], StringComparison.OrdinalIgnoreCase))
                        {
                            int SepPos = -1;
                            for (int k = 0; k < PrefixList.Count; k++)
                            {
                                int TempPos = dataString.IndexOf(PrefixList[k], i + PrefixList[j].Length, StringComparison.OrdinalIgnoreCase);
                                if (TempPos != -1)
                                {
                                    if (TempPos < SepPos || SepPos == -1)
                                    {
                                        SepPos = TempPos;
                                    }
                                }
                            }

                            SepPos = (SepPos == -1) ? dataString.Length : SepPos;
                            String PrefixDataString = dataString.Substring(i, SepPos - i);
                            // Start is the text index of the label's first character, end is
                            // offset by the label-plus-value length; AddDataField uses the range
                            // only to find font and position data.
                            int VisiblePrefixStartPos = posarray[i];
                            int VisiblePrefixEndPos = VisiblePrefixStartPos + PrefixDataString.Length - 1;
                            PrefixDataString = PrefixDataString.Substring(PrefixList[j].Length);
                            // An '@' in the value is escaped as "\@" so it is not read as a field
                            // delimiter.
                            PrefixDataString = PrefixDataString.Replace("@", "\\@");
                            PrefixDataString = PrefixDataString.Trim();
                            String PrefixDataField = (FieldStart + "F") + PrefixFieldIDList[j] + " " + PrefixDataString + FieldEnd;

                            // The first fax or e-mail value on a page gets F599 before it when it
                            // differs from the last value seen, possibly on an earlier page; each
                            // further one on the same page gets F299. Example: page 1 "FAX:1",
                            // page 2 "FAX:2 FAX:3" gives F211 1, then F599, F211 2, F299, F211 3.
                            if (PrefixFieldIDList[j] == "211" || PrefixFieldIDList[j] == "212")
                            {
                                if (ContentFieldCounter == 0)
                                {
                                    if (PrevContent.Length != 0 && PrevContent != PrefixDataString)
                                    {
                                        AddDataField(FieldStart + "F599" + FieldEnd, charfragments, VisiblePrefixStartPos, VisiblePrefixEndPos, Page);
                                    }
                                }
                                else
                                {
                                    AddDataField(FieldStart + "F299" + FieldEnd, charfragments, VisiblePrefixStartPos, VisiblePrefixEndPos, Page);
                                }

                                ContentFieldCounter++;
                                PrevContent = PrefixDataString;
                            }

                            AddDataField(PrefixDataField, charfragments, VisiblePrefixStartPos, VisiblePrefixEndPos, Page);
                            CheckFontFieldNames = false;
                            i += (PrefixList[j].Length - 1);
                            break;
                        }
                    }
                }
            }

            // Without any label, the whole marker-font text becomes one value if it looks like a
            // fax number or e-mail address, with the same split rule against PrevContent.
            if (CheckFontFieldNames)
            {
                string fieldID = "";
                if (IsValidFax(dataString))
                {
                    fieldID = "211";
                }
                else if (IsValidEmail(dataString))
                {
                    fieldID = "212";
                }

                if (fieldID.Length > 0)
                {
                    int VisiblePrefixStartPos = posarray[0];
                    int VisiblePrefixEndPos = VisiblePrefixStartPos + dataString.Length - 1;
                    string dataString2 = dataString.Replace("@", "\\@");
                    dataString2 = dataString2.Trim();
                    String PrefixDataField = (FieldStart + "F") + fieldID + " " + dataString2 + FieldEnd;
                    if (PrevContent.Length != 0 && PrevContent != dataString2)
                    {
                        AddDataField(FieldStart + "F599" + FieldEnd, charfragments, VisiblePrefixStartPos, VisiblePrefixEndPos, Page);
                    }
                    PrevContent = dataString2;
                    AddDataField(PrefixDataField, charfragments, VisiblePrefixStartPos, VisiblePrefixEndPos, Page);
                }
            }
        }

        /// <summary>
        /// When purging is on and a marked character on this page comes from the marker font, every
        /// fragment of the page in another font is kept for PurgeFonts; fragments without a font
        /// object are not added. It returns after the first such character, so each page adds its
        /// fragments once.
        /// </summary>
        private void ProcessFontKeep(string text, CharFragment[] charfragments, TextOperation op)
        {
            if (PurgeFont)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    if (charfragments[i].Found)
                    {
                        foreach (TextFragment f in charfragments[i].fragments)
                        {
                            if (f.Font != null && f.Font.BaseFont.IndexOf(FontName, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                List <TextFragment> fa = new List<TextFragment>();
                                fa.AddRange(op.Select(0, text.Length));
                                foreach (TextFragment f1 in fa)
                                {
                                    if (f1.Font != null && f1.Font.BaseFont.IndexOf(FontName, StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        PurgeKeepFragments.Add(f1);
                                    }
                                }
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts text with at least three digits whose other characters are dialing punctuation
        /// or spaces. Example: "+49 (30) 123-45" has nine digits and nothing else, so it passes;
        /// "Fax 123" fails on its letters.
        /// </summary>
        private bool IsValidFax(string text)
        {
            String text1 = text.Trim();
            int NumberCount = 0;
            int OtherCount = 0;

            foreach (char ch in text1)
            {
                if (Char.IsDigit(ch))
                {
                    NumberCount++;
                }
                else
                {
                    switch (ch)
                    {
                        case '#':
                        case '*':
                        case '+':
                        case '-':
                        case '.':
                        case ',':
                        case ' ':
                        case '/':
                        case '(':
                        case ')':
                            break;
                        default:
                            OtherCount++;
                            break;
                    }
                }
            }

            return (NumberCount >= 3 && OtherCount == 0) ? true : false;
        }

        private bool IsValidEmail(string text)
        {
            String text1 = text.Trim();
            int CharCount = 0;
            int CharCountOther = 0;
            int AtCount = 0;
            int ComCount = 0;
            foreach (char ch in text1)
            {
                if (Char.IsLetterOrDigit(ch))
                {
                    CharCount++;
                }
                else
                {
                    switch (ch)
                    {
                        case ' ':
                        case '@':
                        case '.':
                        case ';':
                        case ',':
                        case '#':
                        case '&':
                        case '*':
                        case '+':
                        case '-':
                        case '=':
                        case '_':
                        case '~':
                            break;

                        default:
                            CharCountOther++;
                            break;
                    }

                    if (ch == '@')
                    {
                        if (CharCount > 0) AtCount++;
                    }

                    if (ch == '.')
                    {
                        if (AtCount > 0) ComCount++;
                    }
                }
            }

            return (CharCount >= 3 && CharCountOther == 0 && AtCount > 0 && ComCount > 0) ? true : false;
        }


        /// <summary>
        /// Appends one F line: page, page width and height, font name and size, left, top and
        /// height of the first fragment with a font, then the field text, measurements in
        /// hundredths of a point truncated to integers. Example: a width of 595.28 points is
        /// written as 59528. With no font in the range the font values stay empty and zero.
        /// </summary>
        private void AddDataField(string Field, CharFragment[] charfragments, int StartPos, int EndPos, int Page)
        {
            string FontName = "";
            int FontWidth = 0;
            int FontHeight = 0;
            int FontSize = 0;
            int FontLeft = 0;
            int FontTop = 0;
            int FontPosHeight = 0;

            if (Field.Length == 0) return;
            FontWidth = (int)(doc.MediaBox.Width * 100.0);
            FontHeight = (int)(doc.MediaBox.Height * 100.0);
            for (int i = StartPos; i <= EndPos; i++)
            {
                // Stops at the first character that yielded a position; a fragment whose left, top
                // and height are all zero does not stop the search.
                if (FontLeft != 0 || FontTop != 0 || FontPosHeight != 0) break;
                foreach (TextFragment f in charfragments[i].fragments)
                {
                    if (f.Font != null)
                    {
                        FontName = f.Font.BaseFont;
                        FontSize = (int)(f.FontSize * 100.0);
                        FontLeft = (int)(f.Rect.Left * 100.0);
                        FontTop = (int)(f.Rect.Top * 100.0);
                        FontPosHeight = (int)(f.Rect.Height * 100.0);
                        break;
                    }
                }
            }

            String FieldLine = "F" + Del + Page.ToString() + Del + FontWidth.ToString() + Del + FontHeight.ToString() + Del + FontName + Del + FontSize.ToString() + Del + FontLeft.ToString() + Del + FontTop.ToString() + Del + FontPosHeight.ToString() + Del + Field + "\r\n";
            DataFields += FieldLine;
        }

        /// <summary>
        /// Appends a P line: number, page count, paper name and code, width and height in
        /// hundredths of a point, and P or L orientation. Pages rotated 90 or 270 degrees have
        /// width and height swapped before orientation and paper size are decided.
        /// </summary>
        private void AddPageField(int Page)
        {
            doc.PageNumber = Page;
            int PageCount = doc.PageCount;
            int Width = (int)(doc.MediaBox.Width * 100.0);
            int Height = (int)(doc.MediaBox.Height * 100.0);
            String PageOrientation = (Width <= Height) ? "P" : "L";
            String PaperFormat = "Unknown";
            String PaperCode = "0";

            WebSupergoo.ABCpdf12.Objects.Page p = doc.ObjectSoup.Catalog.Pages.GetPage(Page);
            if (p != null)
            {
                if (p.Rotation == 90 || p.Rotation == 270)
                {
                    int tWidth = Width;
                    Width = Height;
                    Height = tWidth;
                    PageOrientation = (Width <= Height) ? "P" : "L";
                }
            }

            GetPaperFormat(Width, Height, ref PaperFormat, ref PaperCode);

            String PageLine = "P" + Del + Page.ToString() + Del + PageCount.ToString() + Del + PaperFormat + Del + PaperCode + Del + Width.ToString() + Del + Height.ToString() + Del + PageOrientation + "\r\n";
            DataFields += PageLine;
        }

        /// <summary>
        /// Matches within 100 (one point) either way after turning the size to portrait, so
        /// landscape A4 also counts as A4. The sizes do not overlap, so at most one branch matches;
        /// with none, the caller's "Unknown" and "0" remain. Example: 59528 by 84189 gives "A4",
        /// code "26".
        /// </summary>
        private void GetPaperFormat(int Width, int Height, ref String PaperFormat, ref String PaperCode)
        {
            int A4w = 59528, A4h = 84189;
            int Ltrw = 61200, Ltrh = 79200;
            int Legw = 61200, Legh = 100800;
            int Execw = 54000, Exech = 72000;
            int Offset = 100;

            if (Width > Height)
            {
                int tWidth = Width;
                Width = Height;
                Height = tWidth;
            }

            if (Width >= ((int)A4w - Offset) && Width <= ((int)A4w + Offset) && Height >= ((int)A4h - Offset) && Height <= ((int)A4h + Offset))
            {
                PaperFormat = "A4";
                PaperCode = "26";
            }

            if (Width >= ((int)Ltrw - Offset) && Width <= ((int)Ltrw + Offset) && Height >= ((int)Ltrh - Offset) && Height <= ((int)Ltrh + Offset))
            {
                PaperFormat = "Letter";
                PaperCode = "2";
            }

            if (Width >= ((int)Legw - Offset) && Width <= ((int)Legw + Offset) && Height >= ((int)Legh - Offset) && Height <= ((int)Legh + Offset))
            {
                PaperFormat = "Legal";
                PaperCode = "3";
            }

            if (Width >= ((int)Execw - Offset) && Width <= ((int)Execw + Offset) && Height >= ((int)Exech - Offset) && Height <= ((int)Exech + Offset))
            {
                PaperFormat = "Executive";
                PaperCode = "1";
            }
        }

        /// <summary>
        /// Overwrites the file with the collected lines.
        /// </summary>
        public void WriteDataFields(String File)
        {
            System.IO.StreamWriter textWriter = new System.IO.StreamWriter(File, false);
            textWriter.Write(DataFields);
            textWriter.Close();
        }

        /// <summary>
        /// Case-insensitive prefix match on the base names of the document's fonts; an empty
        /// FontName gives false.
        /// </summary>
        public bool CheckFontUsed()
        {
            if (FontName.Length > 0)
            {
                foreach (FontObject f in doc.ObjectSoup.Catalog.GetFonts())
                {
                    if (f.BaseFont.IndexOf(FontName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The fragments gathered by ProcessFontKeep are registered with Keep before PurgeForm and
        /// Purge run.
        /// </summary>
        public void PurgeFonts()
        {
            if (PurgeFont)
            {
                FontTracker ft = new FontTracker(doc);
                foreach (TextFragment f in PurgeKeepFragments)
                {
                    ft.Keep(f);
                }
                ft.PurgeForm();
                ft.Purge();
            }
        }
    }
}
