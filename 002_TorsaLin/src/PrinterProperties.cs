/*
 * Reads an installed printer's names, paper sizes, default resolution and hard margins through
 * System.Drawing.Printing, and its driver (model) name from the spooler's registry entry, the
 * key that ZebraPrinter.GetIPAddress also reads.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using Microsoft.Win32;

namespace TorsaLin
{
    internal class PrinterProperties
    {
        public static string[] GetInstalledPrinters()
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
        }

        public static PaperSize[] GetPaperSizes(string printername)
        {
            return GetPrinterSettings(printername).PaperSizes.Cast<System.Drawing.Printing.PaperSize>().Select(ToPaperSize).ToArray();
        }

        public static PaperSize GetDefaultPaperSize(string printername)
        {
            return ToPaperSize(GetPrinterSettings(printername).DefaultPageSettings.PaperSize);
        }

        public static PrinterResolution GetDefaultPrinterResolution(string printername)
        {
            var resolution = GetPrinterSettings(printername).DefaultPageSettings.PrinterResolution;
            return new PrinterResolution(resolution.Kind, resolution.X, resolution.Y);
        }

        /// <summary>
        /// The unprintable left and top margins in millimetres; the page settings give them in
        /// hundredths of an inch.
        /// </summary>
        public static Rect GetPrintFields(string printername)
        {
            var pagesettings = GetPrinterSettings(printername).DefaultPageSettings;
            return new Rect() { Left = (int)Math.Round(pagesettings.HardMarginX * 0.254f), Top = (int)Math.Round(pagesettings.HardMarginY * 0.254f) };
        }

        public static string GetPrinterModel(string name)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers\\{0}\\DsSpooler\\", name));
            return key == null ? null : key.GetValue("driverName") as string;
        }

        private static PrinterSettings GetPrinterSettings(string printername)
        {
            return new PrinterSettings() { PrinterName = printername };
        }

        private static PaperSize ToPaperSize(System.Drawing.Printing.PaperSize paper)
        {
            return new PaperSize(paper.RawKind, paper.PaperName, paper.Width, paper.Height);
        }
    }
}
