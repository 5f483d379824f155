/*
 * COM interface for the HTML-file component: list printers and a printer's label sizes, then print
 * a label with a barcode; unlike the image variants, PrintGoodLabel here also takes left and top
 * fields.
 */
using System.Runtime.InteropServices;

namespace TorsaLin
{
    [GuidAttribute("B5113EDD-D3A1-47B4-B6A2-57F3E78F9027")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintHtmlFile
    {
        string[] GetPrintersList();

        string[] GetLabelSizes(string printername);

        void Print(string htmlfile, string printername, string papername, string barcode, int tidserialize);

        void PrintGoodLabel(string htmlfile, string printername, string papername, string barcode, int leftfield, int topfield, int count, int tidserialize);

        void PrintCapitalLabel(string htmlfile, string printername, string papername, string inventorynumber, int encodeascii);
    }
}
