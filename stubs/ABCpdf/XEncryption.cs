// Stand-in for ABCpdf 12's encryption settings, handed to qpdf, which encrypts the saved file.
using System;
using System.Linq;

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
        /// The arguments, one each, with which qpdf encrypts a saved file; null when nothing is to
        /// be encrypted.
        /// </summary>
        internal String[] Arguments()
        {
            if (Type == 0 || method == CryptMethodType.Identity) return null;
            String[] bits = Type == 4 ? new[] { "128", "--use-aes=y" } : new[] { "256" };
            return new[] { "--encrypt", Password, OwnerPassword }.Concat(bits).Concat(new[] { "--print=" + (CanPrint ? (CanPrintHi ? "full" : "low") : "none"),
                "--assemble=" + Yes(CanAssemble), "--modify-other=" + Yes(CanChange), "--annotate=" + Yes(CanEdit), "--form=" + Yes(CanFillForms), "--extract=" + Yes(CanCopy && CanExtract), "--" }).ToArray();
        }

        static String Yes(Boolean Allowed)
        {
            return Allowed ? "y" : "n";
        }
    }
}
