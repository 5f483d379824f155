/*
 * COM interface for printing a label from an XPS file, with the same printer listing, size listing
 * and three print methods as the image interfaces; the fixed GUID is what COM clients bind to.
 */
using System.Runtime.InteropServices;

namespace TorsaLin
{
    [GuidAttribute("EC659BA6-B7A3-4785-9B77-E2C9E24A7FF4")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintXpsFile
    {
        string[] GetPrintersList();

        string[] GetLabelSizes(string printername);

        void Print(string xpsfile, string printername, string papername, string barcode, int tidserialize);

        void PrintGoodLabel(string xpsfile, string printername, string papername, string barcode, int count, int tidserialize);

        void PrintCapitalLabel(string xpsfile, string printername, string papername, string inventorynumber, int encodeascii);
    }
}
