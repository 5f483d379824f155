/*
 * Callback that returns the company prefix digits for a barcode.
 */
namespace TorsaLin
{
    public delegate string CompanyPrefixHandler(string barcode);
}
