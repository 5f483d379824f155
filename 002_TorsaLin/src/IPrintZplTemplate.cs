/*
 * COM interface for printing a ZPL template on a named printer; PrintGoodLabel pairs keys with
 * values and returns text, unlike the void print methods of the other interfaces.
 */
using System.Runtime.InteropServices;

namespace TorsaLin
{
    [GuidAttribute("0A3B84DF-5826-4EAF-BA40-84D6E4F76D22")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPrintZplTemplate
    {
        string[] GetPrintersList();

        string[] GetLabelSizes(string printername);

        string PrintGoodLabel(string printername, string template, string barcode, string[] keys, string[] values, int count, int tidserialize);
    }
}
