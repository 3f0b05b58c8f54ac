// Stand-in for ABCpdf 12's encryption settings, handed to qpdf, which encrypts the saved file.
using System;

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

        /// <summary>
        /// The arguments with which qpdf encrypts a saved file; null when nothing is to be encrypted.
        /// </summary>
        internal String Arguments()
        {
            if (Type == 0 || method == CryptMethodType.Identity) return null;
            return String.Format("--encrypt \"{0}\" \"{1}\" {2} --print={3} --assemble={4} --modify-other={5} --annotate={6} --form={7} --extract={8} --",
                Password, OwnerPassword, Type == 4 ? "128 --use-aes=y" : "256", CanPrint ? (CanPrintHi ? "full" : "low") : "none",
                Yes(CanAssemble), Yes(CanChange), Yes(CanEdit), Yes(CanFillForms), Yes(CanCopy && CanExtract));
        }

        static String Yes(Boolean Allowed)
        {
            return Allowed ? "y" : "n";
        }
    }
}
