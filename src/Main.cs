/*
 * Exposes ABCpdf document conversions to unmanaged callers: each public unsafe method turns its
 * zero-terminated byte-string arguments into strings, calls a private overload and maps any
 * exception to -1, or to IntPtr.Zero for bitmap handles. Each private overload builds its own Doc,
 * reads XPS, PDF or PostScript input, optionally writes extracted fields, runs ParseReduce, and
 * saves PDF, TIFF or bitmap output before clearing and disposing the Doc. Most page-returning
 * methods report 0 for input without pages, so callers can tell failure (-1), empty input (0) and
 * success (page count) apart. Bitmap files hold, per page, a 4-byte length, a 4-byte page number
 * and the BMP bytes.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

using WebSupergoo.ABCpdf12;

using PelleRo.License;
using PelleRo.Parse;
using PelleRo.ImageProc;
using PelleRo.TextProc;
using PelleRo.SaveProc;
using PelleRo.Conversion;

namespace PelleRo
{
    public class Main
    {
        #region Initialization

        /// <summary>
        /// The Boolean from SetLicense is ignored; the result is read from XSettings.LicenseValid
        /// after an empty Doc has been created and released.
        /// </summary>
        public static Boolean Initialize()
        {
            Licensing.SetLicense(true);

            Doc doc = new Doc();
            doc.Clear();
            doc.Dispose();

            return XSettings.LicenseValid;
        }

        public static int GetVersion() 
        {
            return XSettings.Version;
        }

        #endregion

        #region Main

        /// <summary>
        /// Null pointers become empty strings, which switch off the optional fields and bitmap
        /// outputs, and the FieldStart and FieldEnd bytes become the characters with the same
        /// codes.
        /// </summary>
        public static unsafe int ConvertXPSToPDF(byte* pXPSFile, byte* pPDFFile, byte* pBMPFile, byte* pFieldsFile, byte* pFilter, int Resolution, byte FieldStart, byte FieldEnd)
        {
            try
            {
                return ConvertXPSToPDF(Parameter.Byte2String(pXPSFile), Parameter.Byte2String(pPDFFile), Parameter.Byte2String(pBMPFile), Parameter.Byte2String(pFieldsFile), Parameter.Byte2String(pFilter), Resolution, Convert.ToChar(FieldStart), Convert.ToChar(FieldEnd));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns 0 without writing anything when the XPS has no pages; otherwise the PDF is
        /// always saved and the page count taken right after reading is returned. Fields are
        /// extracted from the document as read, before ParseReduce, whose instance is not kept and
        /// is created only for its effect on doc; bitmaps are rendered from the reduced document
        /// after the save.
        /// </summary>
        static int ConvertXPSToPDF(String XPSFile, String PDFFile, String BMPFile, String FieldsFile, String Filter, int Resolution, Char FieldStart, Char FieldEnd)
        {
            XReadOptions XROptions = new XReadOptions();
            XROptions.ReadModule = ReadModuleType.XpsAny;
            
            Doc doc = new Doc();
            doc.Read(XPSFile, XROptions);
            if (doc.PageCount == 0)
            {
                doc.Clear();
                doc.Dispose();
                return 0;
            }

            int PageCount = doc.PageCount;

            if (FieldsFile.Length > 0)
            {
                ParseDataFields DataFields = new ParseDataFields(doc, "ActiveFax", true, FieldStart, FieldEnd);
                DataFields.WriteDataFields(FieldsFile);   
            }

            new ParseReduce(doc, false, 600, 100);
            
            doc.Save(PDFFile);

            if (BMPFile.Length > 0)
            {
                ConvertCreateBMP(doc, BMPFile, Filter, Resolution);
            }

            doc.Clear();
            doc.Dispose();

            return PageCount;
        }

        public static unsafe int ConvertPDFToBMP(byte* pPDFSourceFile, byte* pPDFDestFile, byte* pBMPFile, byte* pFieldsFile, byte* pFilter, int Resolution, byte FieldStart, byte FieldEnd, Boolean Postscript)
        {
            try
            {
                return ConvertPDFToBMP(Parameter.Byte2String(pPDFSourceFile), Parameter.Byte2String(pPDFDestFile), Parameter.Byte2String(pBMPFile), Parameter.Byte2String(pFieldsFile), Parameter.Byte2String(pFilter), Resolution, Convert.ToChar(FieldStart), Convert.ToChar(FieldEnd), Postscript);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Follows the XPS flow, but the reader is GhostScript when Postscript is true and PDF
        /// otherwise, and the PDF output is optional: ParseReduce and the save run only when
        /// PDFDestFile is non-empty, so a call that gives only BMPFile renders the document as
        /// read.
        /// </summary>
        static int ConvertPDFToBMP(String PDFSourceFile, String PDFDestFile, String BMPFile, String FieldsFile, String Filter, int Resolution, Char FieldStart, Char FieldEnd, Boolean Postscript)
        {
            XReadOptions XROptions = new XReadOptions();

            XROptions.ReadModule = Postscript ? ReadModuleType.GhostScript : ReadModuleType.Pdf;

            Doc doc = new Doc();
            doc.Read(PDFSourceFile, XROptions);
            if (doc.PageCount == 0)
            {
                doc.Clear();
                doc.Dispose();
                return 0;
            }

            int PageCount = doc.PageCount;

            if (FieldsFile.Length > 0)
            {
                ParseDataFields DataFields = new ParseDataFields(doc, "ActiveFax", true, FieldStart, FieldEnd);
                DataFields.WriteDataFields(FieldsFile);
            }

            if (PDFDestFile.Length > 0)
            {
                new ParseReduce(doc, false, 600, 100);
                doc.Save(PDFDestFile);
            }

            // As in the XPS path, the bitmap file is only written when BMPFile is given.
            if (BMPFile.Length > 0)
            {
                ConvertCreateBMP(doc, BMPFile, Filter, Resolution);
            }

            doc.Clear();
            doc.Dispose();

            return PageCount;
        }

        /// <summary>
        /// Filter is passed as the halftone setting and falls back to "threshold=75" when empty; a
        /// Resolution of zero or less falls back to 200 dpi. These render settings stay on doc
        /// after the call.
        /// </summary>
        static void ConvertCreateBMP(Doc doc, String BMPFile, String Filter, int Resolution)
        {
            String FilterParameters = Filter.Length > 0 ? Filter : "threshold=75";

            doc.Rendering.DotsPerInch = Resolution > 0 ? Resolution : 200;
            doc.Rendering.ColorSpace = XRendering.ColorSpaceType.Gray;
            doc.Rendering.BitsPerChannel = 1;
            doc.Rendering.UseEmbeddedHalftone = true;
            doc.Rendering.DefaultHalftone = FilterParameters;

            using (FileStream f = File.Create(BMPFile))
            {
                for (int page = 1; page <= doc.PageCount; page++)
                {
                    doc.PageNumber = page;
                    // CropBox belongs to the current page, so it is read only after PageNumber has
                    // moved to that page, making each render cover that page's crop area.
                    doc.Rect.String = doc.CropBox.String;
                    byte[] bytes = doc.Rendering.GetData("bitmap.bmp");
                    // Both ints are written in the machine's byte order before the data; e.g. a
                    // 5,000-byte BMP for page 2 adds 4 + 4 + 5,000 = 5,008 bytes, and a reader
                    // moves from record to record by the stored length.
                    byte[] lenBytes = BitConverter.GetBytes(bytes.Length);
                    byte[] numBytes = BitConverter.GetBytes(page);
                    f.Write(lenBytes, 0, lenBytes.Length);
                    f.Write(numBytes, 0, numBytes.Length);
                    f.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// Thresholds an RGB render itself instead of letting the renderer halftone, writing the
        /// same record layout. Only filters of the form threshold=N with N from 1 to 99 are
        /// accepted, with case ignored: "Threshold=60" gives 60, while other filters return false
        /// before any file is created. The number is taken after the ten characters of the prefix,
        /// so a non-numeric N makes Convert.ToInt32 throw.
        /// </summary>
        static Boolean ConvertCreateBMPThroughRGB(Doc doc, String BMPFile, String Filter, int Resolution)
        {
            if (Filter.StartsWith("threshold=", StringComparison.OrdinalIgnoreCase) == false) return false;

            int Threshold = Convert.ToInt32(Filter.Substring(10));
            if (Threshold <= 0 || Threshold >= 100) return false;

            doc.Rendering.DotsPerInch = Resolution > 0 ? Resolution : 200;
            doc.Rendering.ColorSpace = XRendering.ColorSpaceType.Rgb;

            FileStream f = File.Create(BMPFile);

            for (int page = 1; page <= doc.PageCount; page++)
            {
                doc.PageNumber = page;
                doc.Rect.String = doc.CropBox.String;

                // The ref argument lets Convert24BitTo1Bit replace the bitmap object, so the later
                // Save and Dispose act on whatever bitmap it leaves.
                Bitmap bitmap = doc.Rendering.GetBitmap(); 
                ImageProcessing.Convert24BitTo1Bit(ref bitmap, Threshold);

                MemoryStream ms = new MemoryStream();
                bitmap.Save(ms, ImageFormat.Bmp);

                byte[] bytes = ms.ToArray();
                byte[] lenBytes = BitConverter.GetBytes(bytes.Length);
                byte[] numBytes = BitConverter.GetBytes(page);
                f.Write(lenBytes, 0, lenBytes.Length);
                f.Write(numBytes, 0, numBytes.Length);
                f.Write(bytes, 0, bytes.Length);

                ms.Dispose();
                bitmap.Dispose();
            }

            f.Close();

            return true;
        }

        /// <summary>
        /// Same filter rules and record layout as the RGB variant, but the page is rendered as
        /// 8-bit gray BMP bytes, decoded through GDI+ and reduced with Convert8BitTo1Bit.
        /// </summary>
        static Boolean ConvertCreateBMPThroughGrayscale(Doc doc, String BMPFile, String Filter, int Resolution)
        {
            if (Filter.StartsWith("threshold=", StringComparison.OrdinalIgnoreCase) == false) return false;

            int Threshold = Convert.ToInt32(Filter.Substring(10));
            if (Threshold <= 0 || Threshold >= 100) return false;

            doc.Rendering.DotsPerInch = Resolution > 0 ? Resolution : 200;
            doc.Rendering.ColorSpace = XRendering.ColorSpaceType.Gray;
            doc.Rendering.BitsPerChannel = 8;

            FileStream f = File.Create(BMPFile);

            for (int page = 1; page <= doc.PageCount; page++)
            {
                doc.PageNumber = page;
                doc.Rect.String = doc.CropBox.String;

                MemoryStream msBmp = new MemoryStream();
                doc.Rendering.Save("bitmap.bmp", msBmp);
                // Save leaves the stream positioned at its end, so it is rewound for the Bitmap
                // constructor to read the BMP from its first byte.
                msBmp.Position = 0;

                Bitmap bitmap = new Bitmap(msBmp);
                ImageProcessing.Convert8BitTo1Bit(ref bitmap, Threshold);

                MemoryStream ms = new MemoryStream();
                bitmap.Save(ms, ImageFormat.Bmp);

                byte[] bytes = ms.ToArray();
                byte[] lenBytes = BitConverter.GetBytes(bytes.Length);
                byte[] numBytes = BitConverter.GetBytes(page);
                f.Write(lenBytes, 0, lenBytes.Length);
                f.Write(numBytes, 0, numBytes.Length);
                f.Write(bytes, 0, bytes.Length);

                msBmp.Dispose();
                ms.Dispose();
                bitmap.Dispose();
            }

            f.Close();

            return true;
        }

        public static unsafe int ConvertPDFToTIFF(byte* pPDFSourceFile, byte* pTIFFDestFile)
        {
            try
            {
                return ConvertPDFToTIFF(Parameter.Byte2String(pPDFSourceFile), Parameter.Byte2String(pTIFFDestFile));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Renders every page at a fixed 200 dpi as 1-bit gray with a 75 threshold halftone into
        /// one G4-compressed TIFF; returns 0 without writing when the PDF has no pages.
        /// </summary>
        static int ConvertPDFToTIFF(String PDFSourceFile, String TIFFDestFile)
        {
            XReadOptions XROptions = new XReadOptions();
            XROptions.ReadModule = ReadModuleType.Pdf;

            Doc doc = new Doc();
            doc.Read(PDFSourceFile, XROptions);
            if (doc.PageCount == 0)
            {
                doc.Clear();
                doc.Dispose();
                return 0;
            }

            int PageCount = doc.PageCount;

            doc.Rendering.DotsPerInch = 200;
            doc.Rendering.SaveQuality = 100;
            doc.Rendering.ColorSpace = XRendering.ColorSpaceType.Gray;
            doc.Rendering.BitsPerChannel = 1;
            doc.Rendering.UseEmbeddedHalftone = true;
            doc.Rendering.DefaultHalftone = "threshold=75";

            for (int page = 1; page <= PageCount; page++)
            {
                doc.PageNumber = page;
                doc.Rect.String = doc.CropBox.String;
                // Page 1 is saved with SaveAppend off, so it starts the file, and each later page
                // is appended; e.g. 3 pages give one 3-page TIFF.
                doc.Rendering.SaveAppend = page == 1 ? false : true;
                doc.Rendering.SaveCompression = XRendering.Compression.G4;
                doc.Rendering.Save(TIFFDestFile);
            }

            doc.Clear();
            doc.Dispose();

            return PageCount;
        }

        public static unsafe int ExportPDF(byte* pPDFSourceFile, byte* pPDFDestFile, byte* pXPSFile, byte* pImageFile, byte* pHeader, byte* pDemo, byte* pMetaData, byte* pPassword, int PDFType, int Flags)
        {
            try
            {
                return ExportPDF(Parameter.Byte2String(pPDFSourceFile), Parameter.Byte2String(pPDFDestFile), Parameter.Byte2String(pXPSFile), Parameter.Byte2String(pImageFile), Parameter.Byte2String(pHeader), Parameter.Byte2String(pDemo), Parameter.Byte2String(pMetaData), Parameter.Byte2String(pPassword), PDFType, Flags);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads the PDF source, the XPS source, or the PDF with XPS pages drawn over it, then adds
        /// optional images, header and demo watermark in that order and saves through Save.SavePDF.
        /// Bit 0x01 of Flags sets KeepPages, and the full Flags value is passed on to SavePDF.
        /// </summary>
        static int ExportPDF(String PDFSourceFile, String PDFDestFile, String XPSFile, String ImageFile, String Header, String Demo, String MetaData, String Password, int PDFType, int Flags)
        {
            //
            // PDFSourceFile:
            //      Source PDF file processed by LanlaLio
            // PDFDestFile
            //      Destination PDF file to be generated
            // XPSFile (optional):
            //      Additional XPS file to also be processed
            // ImageFile (optional):
            //      Image file to be merged into PDFDestFile
            // Header:
            //      If present, used to generate a header
            //

            Boolean KeepPages = (Flags & 0x01) > 0;

            // At least one source and a destination are needed; e.g. only XPSFile and PDFDestFile
            // takes the XPS-only branch.
            if ((PDFSourceFile.Length == 0 && XPSFile.Length == 0) || PDFDestFile.Length == 0) return 0;

            Doc doc = new Doc();

            if (PDFSourceFile.Length > 0)
            {
                XReadOptions XROptions = new XReadOptions();
                XROptions.ReadModule = ReadModuleType.Pdf;

                doc.Read(PDFSourceFile, XROptions);
                if (XPSFile.Length > 0)
                {
                    Doc xpsdoc = new Doc();

                    try
                    {
                        XReadOptions xpsROptions = new XReadOptions();
                        xpsROptions.ReadModule = ReadModuleType.XpsAny;
                        xpsdoc.Read(XPSFile, xpsROptions);
                        if (xpsdoc.PageCount > 0)
                        {
                            new ParseReduce(xpsdoc, false, 600, 100);

                            // AddPage raises doc.PageCount, and thus the loop bound, by one: a
                            // 2-page PDF with a 3-page XPS loops over 3 pages with KeepPages and
                            // over 2 without. Only one page is added, however many pages the XPS
                            // has beyond the PDF.
                            if (KeepPages && xpsdoc.PageCount > doc.PageCount) doc.AddPage(1);

                            for (int Page = 1; Page <= doc.PageCount; Page++)
                            {
                                // Each XPS page is drawn onto the current PDF page of the same
                                // number; PDF pages beyond the XPS page count stay as read.
                                if (Page <= xpsdoc.PageCount)
                                {
                                    doc.PageNumber = Page;
                                    doc.AddImageDoc(xpsdoc, Page, null);
                                }
                            }
                        }
                    }
                    catch
                    { 
                        // Just in case the XPS file is broken
                    }

                    // Reached whether or not reading or drawing the XPS failed, because the catch
                    // above takes any exception.
                    xpsdoc.Clear();
                    xpsdoc.Dispose();
                }
            }
            else
            {
                XReadOptions XROptions = new XReadOptions();
                XROptions.ReadModule = ReadModuleType.XpsAny;

                doc.Read(XPSFile, XROptions);
                new ParseReduce(doc, false, 600, 100);
            }

            // Checked for both branches, so an empty source returns 0 before any output is
            // written.
            if (doc.PageCount == 0)
            {
                doc.Clear();
                doc.Dispose();
                return 0;
            }

            if (ImageFile.Length > 0)
            {
                ImageProcessing.AddImagesFromFile(doc, ImageFile);
            }

            if (Header.Length > 0)
            {
                TextProcessing.AddFaxHeader(doc, Header);
            }

            if (Demo.Length > 0)
            {
                TextProcessing.AddDemoWatermark(doc, Demo);
            }

            Save.SavePDF(doc, PDFDestFile, PDFType, MetaData, Password, Flags);

            int PageCount = doc.PageCount;
            doc.Clear();
            doc.Dispose();

            return PageCount;
        }

        public static unsafe int GetPDFPages(byte* pPDFSourceFile, byte* pPDFDestFile, int PageStart, int PageEnd)
        {
            try
            {
                return GetPDFPages(Parameter.Byte2String(pPDFSourceFile), Parameter.Byte2String(pPDFDestFile), PageStart, PageEnd);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Only PageEnd is compared with the page count, so a PDF shorter than PageEnd returns 0
        /// with nothing saved.
        /// </summary>
        static int GetPDFPages(String PDFSourceFile, String PDFDestFile, int PageStart, int PageEnd)
        {
            XReadOptions XROptions = new XReadOptions();
            XROptions.ReadModule = ReadModuleType.Pdf;

            Doc doc = new Doc();

            doc.Read(PDFSourceFile, XROptions);
            if (doc.PageCount < PageEnd)
            {
                doc.Clear();
                doc.Dispose();
                return 0;
            }

            String Pages = "";
            String Separator = "";
            // PageStart 2 and PageEnd 4 give "2 3 4", which RemapPages uses to keep those pages in
            // that order; the return value is then 4 - 2 + 1 = 3.
            for (int Page = PageStart; Page <= PageEnd; Page++)
            {
                Pages += Separator + Page.ToString();
                Separator = " ";
            }

            doc.RemapPages(Pages);
            doc.Save(PDFDestFile);
            doc.Clear();
            doc.Dispose();

            return PageEnd - PageStart + 1;
        }

        public static unsafe int MergePDF(byte* pPDFDestFile, byte* pPDFFile1, byte* pPDFFile2)
        {
            try
            {
                return MergePDF(Parameter.Byte2String(pPDFDestFile), Parameter.Byte2String(pPDFFile1), Parameter.Byte2String(pPDFFile2));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Appends the pages of PDFFile1 and then those of PDFFile2 to a new empty Doc, saves it
        /// and returns the combined count, e.g. 3 + 2 = 5; all three Docs are released after the
        /// count is taken.
        /// </summary>
        static int MergePDF(String PDFDestFile, String PDFFile1, String PDFFile2)
        {
            XReadOptions XROptions = new XReadOptions();
            XROptions.ReadModule = ReadModuleType.Pdf;

            Doc doc1 = new Doc();
            doc1.Read(PDFFile1, XROptions);

            Doc doc2 = new Doc();
            doc2.Read(PDFFile2, XROptions);

            Doc doc = new Doc();
            doc.Append(doc1);
            doc.Append(doc2);
            doc.Save(PDFDestFile);

            int PageCount = doc.PageCount;
            
            doc.Clear();
            doc1.Clear();
            doc2.Clear();

            doc.Dispose();
            doc1.Dispose();
            doc2.Dispose();

            return PageCount;
        }

        public static unsafe IntPtr GetBitmap(byte* pPDFFile, int Page, int Resolution)
        {
            try
            {
                return GetBitmap(Parameter.Byte2String(pPDFFile), Page, Resolution);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero when the PDF has no pages or Page is past its last page; otherwise
        /// renders that page in RGB at Resolution dpi.
        /// </summary>
        static unsafe IntPtr GetBitmap(String PDFFile, int Page, int Resolution)
        {
            XReadOptions XROptions = new XReadOptions();
            XROptions.ReadModule = ReadModuleType.Pdf;

            Doc doc = new Doc();

            doc.Read(PDFFile, XROptions);
            if (doc.PageCount == 0 || Page > doc.PageCount)
            {
                doc.Clear();
                doc.Dispose();
                return IntPtr.Zero;
            }

            doc.Rendering.DotsPerInch = Resolution;
            doc.Rendering.ColorSpace = XRendering.ColorSpaceType.Rgb;
            doc.PageNumber = Page;
            doc.Rect.String = doc.CropBox.String;

            Bitmap bitmap = doc.Rendering.GetBitmap(); 

            // GetHbitmap creates a separate GDI bitmap, so disposing the managed Bitmap leaves the
            // handle valid; the caller owns it and must free it with DeleteObject.
            IntPtr pBitmap = bitmap.GetHbitmap();

            bitmap.Dispose();

            doc.Clear();
            doc.Dispose();

            return pBitmap;
        }

        public static unsafe IntPtr GetJpegBitmapFromMemory(byte* pData, int Size, Boolean Transparent)
        {
            try
            {
                // The Size bytes are copied into a managed array first; data GDI+ cannot decode
                // throws and yields IntPtr.Zero.
                return GetJpegBitmapFromMemory(Parameter.Byte2Array(pData, Size), Transparent);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// The Bitmap is disposed before its stream because a GDI+ Bitmap built from a stream needs
        /// that stream for its whole lifetime; the returned handle must be freed by the caller.
        /// </summary>
        static IntPtr GetJpegBitmapFromMemory(byte[] DataArray, Boolean Transparent)
        {
            MemoryStream ms = new MemoryStream(DataArray);

            Bitmap bitmap = new Bitmap(ms);
            if (Transparent) ImageProcessing.AddAlphaChannel(ref bitmap);

            IntPtr pBitmap = bitmap.GetHbitmap();

            bitmap.Dispose();
            ms.Dispose();

            return pBitmap;
        }
        #endregion
    }
}
