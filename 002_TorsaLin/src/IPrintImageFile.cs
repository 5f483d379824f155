/*
 * COM interface for printing a label from an image file on a named printer; its methods match
 * IPrintImageBytes one for one, with a file path in place of the byte array.
 */
using System.Runtime.InteropServices;

namespace TorsaLin
{
    [GuidAttribute("5E3B6439-0E0A-42A8-93D9-780992C7D039")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintImageFile
    {
        string[] GetPrintersList();

        string[] GetLabelSizes(string printername);

        void Print(string imagefile, string printername, string papername, string barcode, int tidserialize);

        void PrintGoodLabel(string imagefile, string printername, string papername, string barcode, int count, int tidserialize);

        void PrintCapitalLabel(string imagefile, string printername, string papername, string inventorynumber, int encodeascii);
    }
}
