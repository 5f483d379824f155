/*
 * COM interface, IUnknown-based so that member order fixes its vtable layout, for printing a label
 * from image bytes held in memory, plus listing printers and a printer's label sizes.
 */
using System.Runtime.InteropServices;

namespace TorsaLin
{
    [GuidAttribute("A23E162A-55DD-47A8-BF95-3BD4677A3CDD")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintImageBytes
    {
        string[] GetPrintersList();

        string[] GetLabelSizes(string printername);

        void Print(byte[] image, string printername, string papername, string barcode, int tidserialize);

        void PrintGoodLabel(byte[] image, string printername, string papername, string barcode, int count, int tidserialize);

        void PrintCapitalLabel(byte[] image, string printername, string papername, string inventorynumber, int encodeascii);
    }
}
