/*
 * Decides, from a printer's model string, whether the printer is one of the RFID models that take
 * ZPL RFID commands, and whether it is in the smaller set that also supports chip serialization. A
 * null model from PrinterProperties.GetPrinterModel always yields false.
 */
using System.Linq;

namespace TorsaLin
{

    public class RfidPrintersHelper
    {
        static readonly string[] RFID_PRINTERS_SUPPORT_ZPLII_MODELS = { "ZD500R", "ZT410R", "ZT420R", "R110Xi4", "ZT411R", "ZT421R", "ZT610R", "ZT620R", "CT4-LX", "CL4NX", "CL6NX", "S84-EX", "S86-EX" };
        static readonly string[] RFID_PRINTERS_SUPPORT_CHIP_SERIALIZATION_MODELS = { "ZD500R", "ZT410R", "ZT420R", "R110Xi4", "ZT411R", "ZT421R", "ZT610R", "ZT620R" };

        public static bool IsRfidPrinter(string name)
        {
            string model = PrinterProperties.GetPrinterModel(name);
            if (model == null)
                return false;
            // Matching is by case-sensitive substring, so any model string that contains a listed
            // name counts.
            return RFID_PRINTERS_SUPPORT_ZPLII_MODELS.Any(t => model.Contains(t));
        }

        public static bool ChipSerializationSupport(string name)
        {
            string model = PrinterProperties.GetPrinterModel(name);
            if (model == null)
                return false;
            return RFID_PRINTERS_SUPPORT_CHIP_SERIALIZATION_MODELS.Any(t => model.Contains(t));
        }
    }

}
