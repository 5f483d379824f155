/*
 * Prints labels from an XPS template. Page 1 is converted by Xps2ImgLib into a PNG at the
 * printer's default horizontal DPI in the temporary PrintLabel directory, then reloaded and handed
 * to PrintLabel. Paper size comes from the named entry or the printer default, and the left and
 * top margins come from PrinterProperties.GetPrintFields. Goods labels take their EPC from a GS1
 * barcode encoded as SGTIN-96. Capital labels build it from an inventory number, either as 12
 * digits plus a checksum or as ASCII hex. The constructor sets the static company-prefix handler
 * and creates the temporary directory before any print method runs.
 */
using System;
using System.Drawing;
using System.Linq;

namespace TorsaLin
{
    public class PrintXpsFile : ExternalComponent, IPrintXpsFile
    {
        /// <summary>
        /// Computed on every read. The constructor creates this directory, and the converter writes
        /// its PNG output there.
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
        public PrintXpsFile()
        {
            // The handler is static and shared by all components. It must be set before
            // PrintGoodLabel calls CreateGS1Standard.
            GS1Standard.CompanyPrefixHandler = Common.GetCompanyPrefix;
            if (!System.IO.Directory.Exists(TemporaryDirectory))
            {
                System.IO.Directory.CreateDirectory(TemporaryDirectory);
            }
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
            // Returns names only, and these are the values accepted as papername, compared
            // case-sensitively.
            return PrinterProperties.GetPaperSizes(printername).Select(paper => paper.PaperName).ToArray();
        }

        /// <summary>
        /// Печать ярлыка на товар
        /// </summary>
        /// <param name="xpsfile">Шаблон для печати</param>
        /// <param name="printername">Печатающее устройство</param>
        /// <param name="papername">Параметры печати</param>
        /// <param name="barcode">Штриход в формате GS1-128</param>
        /// <param name="tidserialize">Использовать сериализацию по TID. 0- нет, 1- да </param>
        public void Print(string xpsfile, string printername, string papername, string barcode, int tidserialize)
        {
            // Prints one copy, with margins still taken from the printer's print fields.
            this.PrintGoodLabel(xpsfile, printername, papername, barcode, 1, tidserialize);
        }

        /// <summary>
        /// Печать ярлыка на товар заданное количество раз
        /// </summary>
        /// <param name="xpsfile">Шаблон для печати</param>
        /// <param name="printername">Печатающее устройство</param>
        /// <param name="papername">Параметры печати</param>
        /// <param name="barcode">Штриход в формате GS1-128</param>
        /// <param name="count">Количество печатей этикетов</param>
        /// <param name="tidserialize">Использовать сериализацию по TID. 0- нет, 1- да </param>
        public void PrintGoodLabel(string xpsfile, string printername, string papername, string barcode, int count, int tidserialize)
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

            var printFields = PrinterProperties.GetPrintFields(printername);

            // StartPage and EndPage are both 1, so only the first page of a multi-page template is
            // printed.
            Xps2ImgLib.Converter converter = Xps2ImgLib.Converter.Create(xpsfile, null, false);
            Xps2ImgLib.Converter.Parameters convertparams = new Xps2ImgLib.Converter.Parameters();
            convertparams.BaseImageName = System.IO.Path.GetFileNameWithoutExtension(xpsfile);
            // Rendering at the printer's horizontal DPI makes image pixels correspond to printer
            // dots.
            convertparams.Dpi = resolution.X;
            convertparams.ImageType = Xps2ImgLib.ImageType.Png;
            convertparams.OutputDir = TemporaryDirectory;
            convertparams.StartPage = 1;
            convertparams.EndPage = 1;
            converter.Convert(convertparams);


            var printlabel = new PrintLabel();

            // The path read back is the base name plus "1.png", which has to match the name the
            // converter gives page 1. If it doesn't, Image.FromFile throws FileNotFoundException.
            string imagePath = System.IO.Path.Combine(TemporaryDirectory, System.IO.Path.GetFileNameWithoutExtension(xpsfile) + "1.png");

            GS1Standard gs1barcode = GS1Standard.CreateGS1Standard(barcode, EncodingSchemes.Sgtin96);

            // When TID serialization is requested and the printer supports it, the image is loaded
            // once and a single call prints count labels from the base EPC with the flag set to
            // true.
            if (tidserialize == 1 && RfidPrintersHelper.ChipSerializationSupport(printername))
            {
                using (var image = System.Drawing.Image.FromFile(imagePath))
                {
                    printlabel.PrintImage(image, printername, resolution.X, papersize.Width, papersize.Height,
                        printFields.Left, printFields.Top, barcode, gs1barcode.Epc, true, count);
                }
            }
            else
            {
                // Otherwise each copy gets a fresh EPC and reloads the image, because the using
                // block disposes it after each print. A count of 0 prints nothing.
                for (int i = 0; i < count; i++)
                {
                    string epc = EpcSerializer.SerializeByUnixTime(gs1barcode.Epc);
                    using (var image = System.Drawing.Image.FromFile(imagePath))
                    {
                        printlabel.PrintImage(image, printername, resolution.X, papersize.Width, papersize.Height,
                            printFields.Left, printFields.Top, barcode, epc, false, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Печать ярлыка для инвентариизации
        /// </summary>
        /// <param name="xpsfile"></param>
        /// <param name="printername"></param>
        /// <param name="papername"></param>
        /// <param name="inventorynumber"></param>
        /// <param name="encodeascii">Способ кодирования. 0-EPC, 1- ASCII</param>
        public void PrintCapitalLabel(string xpsfile, string printername, string papername, string inventorynumber, int encodeascii)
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

            var printFields = PrinterProperties.GetPrintFields(printername);

            Xps2ImgLib.Converter converter = Xps2ImgLib.Converter.Create(xpsfile, null, false);
            Xps2ImgLib.Converter.Parameters convertparams = new Xps2ImgLib.Converter.Parameters();
            convertparams.BaseImageName = System.IO.Path.GetFileNameWithoutExtension(xpsfile);
            convertparams.Dpi = resolution.X;
            convertparams.ImageType = Xps2ImgLib.ImageType.Png;
            convertparams.OutputDir = TemporaryDirectory;
            convertparams.StartPage = 1;
            convertparams.EndPage = 1;
            converter.Convert(convertparams);


            string epc = String.Empty;
            string barcode = String.Empty;

            // Кодирование в SGTIN
            if (encodeascii == 0)
            {
                // Numbers longer than 12 characters are cut to their first 12, and shorter ones
                // are zero-padded on the left. For example, "12345" becomes "000000012345" before
                // the checksum is appended.
                barcode = inventorynumber.Length > 12 ? inventorynumber.Substring(0, 12) : inventorynumber.PadLeft(12, '0');
                epc = barcode + Common.GetBarcodeChecksum(barcode);
            }
            //  Кодирование в ASCII
            else
            {
                // ASCII mode keeps the whole inventory number as the barcode text.
                barcode = inventorynumber;
                epc = Common.ConvertAsciiToHex(barcode);
            }

            // The EPC is padded to at least 8 characters, then zeros are prepended until the
            // length is a multiple of 4. A 13-character EPC becomes 16 characters and a
            // 5-character one becomes 8.
            epc = epc.PadLeft(8, '0');
            while (epc.Length % 4 != 0)
            {
                epc = "0" + epc;
            }

            string imagePath = System.IO.Path.Combine(TemporaryDirectory, System.IO.Path.GetFileNameWithoutExtension(xpsfile) + "1.png");

            var printlabel = new PrintLabel();

            using (var image = System.Drawing.Image.FromFile(imagePath))
            {
                // Always prints a single copy without TID serialization.
                printlabel.PrintImage(image, printername, resolution.X, papersize.Width, papersize.Height,
                    printFields.Left, printFields.Top, barcode, epc, false, 1);
            }
        }
    }
}
