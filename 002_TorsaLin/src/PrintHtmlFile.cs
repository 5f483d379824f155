/*
 * Renders an HTML label template to a bitmap sized to the chosen paper, saves a PNG copy in the
 * temporary PrintLabel directory, and hands the bitmap to PrintLabel for printing. Paper size
 * comes from the named entry or the printer default; resolution comes from the printer default.
 * Goods labels carry an EPC built from a GS1 barcode as SGTIN-96, while capital (inventory) labels
 * build the EPC from an inventory number. The constructor creates the temporary directory and sets
 * the static company-prefix handler that GS1Standard uses before any label method runs.
 */
using System;
using System.Drawing;
using System.Linq;

namespace TorsaLin
{
    public class PrintHtmlFile : ExternalComponent, IPrintHtmlFile
    {
        /// <summary>
        /// Computed on every read as the temp path plus "PrintLabel". Path.GetTempPath already ends
        /// with a separator, so none is added.
        /// </summary>
        private string TemporaryDirectory
        {
            get
            {
                return System.IO.Path.GetTempPath() + "PrintLabel";
            }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public PrintHtmlFile()
        {
            if (!System.IO.Directory.Exists(TemporaryDirectory))
            {
                System.IO.Directory.CreateDirectory(TemporaryDirectory);
            }

            // The handler is static, so each component constructor assigns the same one. It is set
            // here before any label method calls CreateGS1Standard.
            GS1Standard.CompanyPrefixHandler = Common.GetCompanyPrefix;
        }

        /// <summary>
        /// Получение списка установленных принтеров
        /// </summary>
        /// <returns></returns>
        public string[] GetPrintersList()
        {
            return PrinterProperties.GetInstalledPrinters();
        }

        /// <summary>
        /// Получение перечня возможных размеров этикетки
        /// </summary>
        /// <param name="printername"></param>
        /// <returns></returns>
        public string[] GetLabelSizes(string printername)
        {
            // Returns names only. The print methods match papername against these names with a
            // case-sensitive Equals.
            return PrinterProperties.GetPaperSizes(printername).Select(paper => paper.PaperName).ToArray();
        }

        /// <summary>
        /// Печать ярлыка на товар
        /// </summary>
        /// <param name="htmlfile">Шаблон для печати</param>
        /// <param name="printername">Печатающее устройство</param>
        /// <param name="papername">Параметры печати</param>
        /// <param name="barcode">Штриход в формате GS1-128</param>
        /// <param name="tidserialize">Использовать сериализацию по TID. 0- нет, 1- да </param>
        public void Print(string htmlfile, string printername, string papername, string barcode, int tidserialize)
        {
            // Prints one copy with zero left and top fields.
            this.PrintGoodLabel(htmlfile, printername, papername, barcode, 0,0, 1, tidserialize);
        }

        /// <summary>
        /// Печать ярлыка на товар заданное количество раз
        /// </summary>
        /// <param name="htmlfile">Шаблон для печати</param>
        /// <param name="printername">Печатающее устройство</param>
        /// <param name="papername">Параметры печати</param>
        /// <param name="barcode">Штриход в формате GS1-128</param>
        /// <param name="leftfield">Величина левого поля ярлыка</param>
        /// <param name="topfield">Величина верхнего поля ярлыка</param>
        /// <param name="count">Количество печатей этикетов</param>
        /// <param name="tidserialize">Использовать сериализацию по TID. 0- нет, 1- да </param>
        public void PrintGoodLabel(string htmlfile, string printername, string papername, string barcode, int leftfield, int topfield, int count, int tidserialize)
        {
            var resolution = PrinterProperties.GetDefaultPrinterResolution(printername);
            PaperSize papersize;
            if (string.IsNullOrEmpty(papername))
            {
                papersize = PrinterProperties.GetDefaultPaperSize(printername);
            }
            else
            {
                // First throws InvalidOperationException when no paper size has exactly this name.
                papersize = PrinterProperties.GetPaperSizes(printername).First(paper => paper.PaperName.Equals(papername));
            }

            // Paper dimensions are treated as hundredths of an inch and converted to pixels at 96
            // DPI. For example, a 400 × 300 label gives 384 × 288 pixels.
            System.Drawing.Size imagesize = new System.Drawing.Size((int)Math.Round(papersize.Width * 96 * 0.01f), (int)Math.Round(papersize.Height * 96 * 0.01f));
            Bitmap bitmap = new HtmlToBitmapConverter().Render(new Uri("file:///" + htmlfile), imagesize);
            // The PNG copy is named after the template, so the next print of the same template
            // overwrites it. Nothing here reads it back.
            bitmap.Save(System.IO.Path.Combine(TemporaryDirectory, System.IO.Path.GetFileNameWithoutExtension(htmlfile) + ".png"), System.Drawing.Imaging.ImageFormat.Png);

            var printlabel = new PrintLabel();
            var gs1barcode = GS1Standard.CreateGS1Standard(barcode, EncodingSchemes.Sgtin96);

            // When TID serialization is requested and the printer supports it, one call prints all
            // count labels with the base EPC and the flag set to true. Otherwise each copy is
            // printed on its own with a fresh EPC from SerializeByUnixTime, and a count of 0
            // prints nothing.
            if (tidserialize == 1 && RfidPrintersHelper.ChipSerializationSupport(printername))
            {
                printlabel.PrintImage(bitmap, printername, resolution.X, papersize.Width, papersize.Height, leftfield, topfield, barcode, gs1barcode.Epc, true, count);
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    string epc = EpcSerializer.SerializeByUnixTime(gs1barcode.Epc);
                    printlabel.PrintImage(bitmap, printername, resolution.X, papersize.Width, papersize.Height, leftfield, topfield, barcode, epc, false, 1);
                }
            }
            bitmap.Dispose();
        }

        /// <summary>
        /// Печать ярлыка для инвентариизации
        /// </summary>
        /// <param name="htmlfile"></param>
        /// <param name="printername"></param>
        /// <param name="papername"></param>
        /// <param name="inventorynumber"></param>
        /// <param name="encodeascii">Способ кодирования. 0-EPC, 1- ASCII</param>
        public void PrintCapitalLabel(string htmlfile, string printername, string papername, string inventorynumber, int encodeascii)
        {
            var resolution = PrinterProperties.GetDefaultPrinterResolution(printername);
            PaperSize papersize;
            if (string.IsNullOrEmpty(papername))
            {
                papersize = PrinterProperties.GetDefaultPaperSize(printername);
            }
            else
            {
                papersize = PrinterProperties.GetPaperSizes(printername).First(paper => paper.PaperName.Equals(papername));
            }

            // Unlike PrintGoodLabel, the margins come from the printer's print fields rather than
            // from arguments.
            var printFields = PrinterProperties.GetPrintFields(printername);

            System.Drawing.Size imagesize = new System.Drawing.Size((int)Math.Round(papersize.Width * 96 * 0.01f), (int)Math.Round(papersize.Height * 96 * 0.01f));
            Bitmap bitmap = new HtmlToBitmapConverter().Render(new Uri("file:///" + htmlfile), imagesize);
            bitmap.Save(System.IO.Path.Combine(TemporaryDirectory, System.IO.Path.GetFileNameWithoutExtension(htmlfile) + ".png"), System.Drawing.Imaging.ImageFormat.Png);

            string epc = String.Empty;
            string barcode = String.Empty;

            // Кодирование в SGTIN
            if (encodeascii == 0)
            {
                // Numbers longer than 12 characters keep their first 12, and shorter ones are
                // zero-padded on the left. For example, "12345" becomes "000000012345" before the
                // checksum is appended.
                barcode = inventorynumber.Length > 12 ? inventorynumber.Substring(0, 12) : inventorynumber.PadLeft(12, '0');
                epc = barcode + Common.GetBarcodeChecksum(barcode);
            }
            //  Кодирование в ASCII
            else
            {
                barcode = inventorynumber;
                // In ASCII mode the barcode text is the whole inventory number, with no
                // truncation.
                epc = Common.ConvertAsciiToHex(barcode);
            }

            // The EPC is padded to at least 8 characters, then zeros are prepended until the
            // length is a multiple of 4. A 13-character value becomes 16 characters and a
            // 3-character one becomes 8.
            epc = epc.PadLeft(8, '0');
            while (epc.Length % 4 != 0)
            {
                epc = "0" + epc;
            }
            var printlabel = new PrintLabel();

            // Always prints a single copy without TID serialization.
            printlabel.PrintImage(bitmap, printername, resolution.X, papersize.Width, papersize.Height, printFields.Left, printFields.Top, barcode, epc, false, 1);
            bitmap.Dispose();
        }
    }
}
