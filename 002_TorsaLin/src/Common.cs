/*
 * Formats text as upper-case hex of its windows-1251 bytes, and derives a nine-character prefix
 * and a GS1-style check digit from barcode strings.
 */
using System;
using System.Text;

namespace TorsaLin
{

    // Данные модуля.
    internal class Common
    {
        public static string ConvertAsciiToHex(string text)
        {
            return Common.ByteArrayToHexString(Encoding.GetEncoding("windows-1251").GetBytes(text)).ToUpper();
        }

        public static string ByteArrayToHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0'));
            return sb.ToString();
        }

        public static string GetCompanyPrefix(string barcode)
        {
            // Takes the nine characters after the first; a barcode shorter than ten characters
            // throws ArgumentOutOfRangeException.
            return barcode.Substring(1, 9);
        }

        // Вычисление контрольной суммы GS1.
        public static string GetBarcodeChecksum(string barcode)
        {
            int check = 0;
            for (int j = 0; j < barcode.Length; j++)
            {
                if (j % 2 == 0)
                {
                    // Weights alternate 3 and 1, starting from the rightmost digit: "123" gives
                    // 3*3 + 2 + 1*3 = 14, so the digit is 10 - 4 = 6; a sum ending in 0 yields
                    // "10", whose last character is "0".
                    check += Convert.ToInt32(barcode.Substring(barcode.Length - j - 1, 1)) * 3;
                }
                else
                {
                    check += Convert.ToInt32(barcode.Substring(barcode.Length - j - 1, 1));
                }
            }
            string checksum = (10 - check % 10).ToString();
            return checksum.Substring(checksum.Length - 1, 1);
        }

    }
}
