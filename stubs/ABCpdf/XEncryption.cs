// Stand-in for ABCpdf 12's encryption settings, handed to PDFsharp's standard security handler.
using System;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Security;

namespace WebSupergoo.ABCpdf12
{
    public enum CryptMethodType { Identity, AESV2, AESV3 }

    /// <summary>
    /// Type 4 with AESV2 is AES-128, type 5 with AESV3 is AES-256; type 0 or Identity is none.
    /// </summary>
    public class XEncryption
    {
        CryptMethodType method = CryptMethodType.Identity;

        public int Type;
        public String Password = "", OwnerPassword = "";
        public Boolean CanPrint = true, CanPrintHi = true, CanAssemble = true, CanChange = true, CanEdit = true, CanFillForms = true, CanCopy = true, CanExtract = true;

        public void SetCryptMethods(CryptMethodType Method)
        {
            method = Method;
        }

        internal void Apply(PdfDocument Pdf)
        {
            PdfSecuritySettings s = Pdf.SecuritySettings;
            if (Type == 0 || method == CryptMethodType.Identity)
            {
                Pdf.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
                return;
            }
            s.UserPassword = Password;
            s.OwnerPassword = OwnerPassword;
            s.PermitPrint = CanPrint;
            s.PermitFullQualityPrint = CanPrintHi;
            s.PermitAssembleDocument = CanAssemble;
            s.PermitModifyDocument = CanChange;
            s.PermitAnnotations = CanEdit;
            s.PermitFormsFill = CanFillForms;
            s.PermitExtractContent = CanCopy && CanExtract;
            if (Type == 4) Pdf.SecurityHandler.SetEncryptionToV4UsingAES(false); else Pdf.SecurityHandler.SetEncryptionToV5(false);
        }
    }
}
