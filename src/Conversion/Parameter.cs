/*
 * Copies data from unmanaged pointers into managed values: a zero-terminated byte string into a
 * string, or a fixed number of bytes into an array.
 */
using System;

namespace PelleRo.Conversion
{
    public class Parameter
    {
        public static unsafe String Byte2String(byte* pByte)
        {
            string s = "";

            if (pByte != null)
            {
                while (*pByte > 0)
                {
                    // Each byte becomes the character with the same code, e.g. 0x41 gives 'A'; a
                    // null pointer yields an empty string.
                    s = s + Convert.ToChar((*pByte)).ToString();
                    pByte++;
                }
            }

            return s;
        }

        public static unsafe Byte[] Byte2Array(byte* pByte, int Size)
        {
            Byte[] bytes = new Byte[Size];

            if (pByte != null)
            {
                for(int i = 0; i < Size; i++) 
                {
                    bytes[i] = (*pByte);
                    pByte++;
                }
            }

            return bytes;
        }
    }
}
