/*
 * Writes an ABCpdf Doc to a file after flattening it, optionally adding password encryption,
 * metadata and an open action chosen by bits of one Flags value. SavePDF parses a tab-separated
 * password string, then calls SetMetaData and SetOpenMode before writing, so their settings are
 * part of the saved file. A password string sends the save down the plain path; otherwise a
 * nonzero PDFType goes through a conformity operation, and a plain save is used if that fails. A
 * failed plain save is retried with encryption cleared, unless encryption was requested.
 */
using System;
using WebSupergoo.ABCpdf12;
using WebSupergoo.ABCpdf12.Objects;
using WebSupergoo.ABCpdf12.Operations;

namespace PelleRo.SaveProc
{
	public class Save
	{
        public static void SavePDF(Doc doc, string File, int PDFType, string MetaData, string Password, int Flags)
        {
            // Flattening comes first so that encryption, metadata and the open action are applied
            // to the flattened document.
            doc.Flatten();
            bool Encrypt = false;
            // Password must not be null, since reading Length on null throws.
            if (Password.Length > 0)
            {
                // Any non-empty password string forces the plain save path, even when it has too
                // few fields to enable encryption.
                PDFType = 0;
                // Fields are crypt type, user password, owner password and three permission flags,
                // where "0" grants and any other value denies; "AES128\tu\to\t0\t1\t0" allows
                // printing and copying but not modification. With fewer than six fields Encrypt
                // stays false.
                var PassObj = Password.Split('\t');
                if (PassObj.Length >= 6)
                {
                    var cryptType = PassObj[0];
                    var UserPassword = PassObj[1];
                    var OwnerPassword = PassObj[2];
                    bool CanPrint = PassObj[3] == "0";
                    bool CanModify = PassObj[4] == "0";
                    bool CanCopy = PassObj[5] == "0";
                    Encrypt = true;
                    // Only the exact text "AES128" selects this branch; any other crypt type takes
                    // the else branch.
                    if (cryptType == "AES128")
                    {
                        doc.Encryption.Type = 4;
                        doc.Encryption.SetCryptMethods(CryptMethodType.AESV2);
                    }
                    else
                    {
                        doc.Encryption.Type = 5;
                        doc.Encryption.SetCryptMethods(CryptMethodType.AESV3);
                    }
                    doc.Encryption.Password = UserPassword;
                    doc.Encryption.OwnerPassword = OwnerPassword;
                    // Each permission field drives several library permissions together, for
                    // example CanModify sets assemble, change, edit and form filling.
                    doc.Encryption.CanPrint = CanPrint;
                    doc.Encryption.CanPrintHi = CanPrint;
                    doc.Encryption.CanAssemble = CanModify;
                    doc.Encryption.CanChange = CanModify;
                    doc.Encryption.CanEdit = CanModify;
                    doc.Encryption.CanFillForms = CanModify;
                    doc.Encryption.CanCopy = CanCopy;
                    doc.Encryption.CanExtract = CanCopy;
                }
            }

            // Both helpers read different bits of the same Flags value.
            SetMetaData(doc, MetaData, Flags);
            SetOpenMode(doc, Flags);
            
            if (PDFType == 0)
            {
                try
                {
                    doc.Save(File);
                }
                catch
                {
                    // With encryption requested the error is rethrown rather than retried, so a
                    // failed encrypted save does not produce an unencrypted file.
                    if (Encrypt)
                        throw;
                    // The retry clears encryption settings; an exception from this second save is
                    // not caught.
                    doc.Encryption.Type = 0;
                    doc.Encryption.SetCryptMethods(CryptMethodType.Identity);
                    doc.Save(File);
                }
            }
            else
            {
                try
                {
                    using (var po = new PdfConformityOperation())
                    {
                        PdfConformance c = default(PdfConformance);
                        // A PDFType outside 1 to 5 keeps the default conformance value.
                        if (PDFType >= 1 && PDFType <= 5)
                            c = (PdfConformance)PDFType;
                        po.Conformance = c;
                        po.Save(doc, File);
                    }
                }
                catch
                {
                    // Any failure of the conformity save falls back to a plain save, whose own
                    // errors propagate.
                    doc.Save(File);
                }
            }
        }

        private static void SetMetaData(Doc doc, string MetaData, int Flags)
        {
            // Bit 2 gates all metadata, bit 4 adds a separate Info dictionary, bit 8 keeps title
            // and subject and bit 16 keeps author; unset keep bits write empty strings.
            bool WriteMetaData = (Flags & 2) > 0;
            bool WriteMetaDataOld = (Flags & 4) > 0;
            bool UseMetaDataTitle = (Flags & 8) > 0;
            bool UseMetaDataAuthor = (Flags & 16) > 0;
            if (!WriteMetaData)
                return;
            var parts = MetaData.Split('\t');
            // Fewer than six tab-separated fields leaves the document's metadata untouched.
            if (parts.Length < 6)
                return;
            string Title = UseMetaDataTitle ? parts[0] : "";
            string Subject = UseMetaDataTitle ? parts[1] : "";
            string Author = UseMetaDataAuthor ? parts[2] : "";
            string Keywords = parts[3];
            string Creator = parts[4];
            string Producer = parts[5];
            
            var metadata = doc.ObjectSoup.Catalog.Metadata;
            // Casting to object makes this a reference check that ignores any overloaded == on
            // Metadata.
            if ((object)metadata == null)
            {
                metadata = new Metadata(doc.ObjectSoup);
                doc.ObjectSoup.Catalog.Metadata = metadata;
            }

            DateTime dt = DateTime.Now;
            var tz = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            // The offset sign is written separately and the "00;00" format drops the minus sign,
            // so an offset of -5:30 gives "-05'30'".
            string dtPdf = string.Format("D:{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}{6}{7:00;00}'{8:00;00}'",
                DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second,
                tz.TotalMinutes < 0 ? "-" : "+",
                tz.Hours, tz.Minutes
                );

            metadata.InfoTitle = Title;
            metadata.InfoSubject = Subject;
            metadata.InfoAuthor = Author;
            metadata.InfoKeywords = Keywords;
            metadata.InfoCreator = Creator;
            metadata.InfoProducer = Producer;
            metadata.InfoCreationDate = dtPdf;
            metadata.InfoModDate = dtPdf;

            if (WriteMetaDataOld)
            {
                // A new empty dictionary is linked as /Info through SetInfo on ID -1 and filled
                // with the same values; its dates are passed as DateTime, not the formatted
                // string.
                int id = doc.AddObject("<< >>");
                doc.SetInfo(-1, "/Info:Ref", id.ToString());
                doc.SetInfo(id, "/Title:Text", Title);
                doc.SetInfo(id, "/Subject:Text", Subject);
                doc.SetInfo(id, "/Author:Text", Author);
                doc.SetInfo(id, "/Keywords:Text", Keywords);
                doc.SetInfo(id, "/Creator:Text", Creator);
                doc.SetInfo(id, "/Producer:Text", Producer);
                doc.SetInfo(id, "/CreationDate:Text", dt);
                doc.SetInfo(id, "/ModDate:Text", dt);
                doc.SetInfo(id, "/Trapped:Name", "False");
            }
        }

        private static void SetOpenMode(Doc doc, int Flags)
        {
            // If several fit bits are set, later checks overwrite fitStr, so bit 1024 beats 512,
            // which beats 256.
            bool Fit = (Flags & 256) > 0;
            bool Fit2 = (Flags & 512) > 0;
            bool Fit3 = (Flags & 1024) > 0;
            bool ShowThumbs = (Flags & 2048) > 0;
            if (Fit || Fit2 || Fit3)
            {
                // Page 1 is selected so doc.Page gives the object ID used in the "n 0 R"
                // reference.
                doc.PageNumber = 1;
                var fitStr = "";
                if (Fit)
                    fitStr = "/FitH null";
                if (Fit2)
                    fitStr = "/Fit";
                if (Fit3)
                    fitStr = "/XYZ null null 1";
                string openAction = "[ " + doc.Page.ToString() + " 0 R " + fitStr + " ]";
                doc.SetInfo(doc.Root, "/OpenAction", openAction);
                // Bit 512 still sets single-page layout when bit 1024 has replaced its fit
                // destination.
                if (Fit2)
                    doc.SetInfo(doc.Root, "/PageLayout", "/SinglePage");
            }
            // Bit 2048 works independently of the fit bits.
            if (ShowThumbs)
                doc.SetInfo(doc.Root, "/PageMode", "/UseThumbs");

        }
    }
}
