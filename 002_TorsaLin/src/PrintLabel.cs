/*
 * Sends one label image to a printer by one of two routes. For printers that RfidPrintersHelper
 * reports as RFID, the image is placed on a white page sized in printer dots and sent with the EPC
 * through ZebraPrinter to port 9100 of the printer's resolved IP address. For other printers, it
 * is printed as a one-page PrintDocument. On both routes a PNG of the printed image is saved in
 * the temporary PrintLabel directory, and debug messages go to a log shared by all instances.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;

namespace TorsaLin
{
    class PrintLabel
    {
        /// <summary>
        /// Set by PrintImage and read by the PrintPage handler, so it must hold the image while
        /// PrintDocument.Print runs. It is disposed at the end of PrintImage.
        /// </summary>
        private System.Drawing.Image DrawImage;
        /// <summary>
        /// Static, so it is created by the first constructor only and then shared by every instance
        /// and by WriteDebugMessage.
        /// </summary>
        private static ApplicationLog filelog;

        private string TemporaryDirectory
        {
            get
            {
                return System.IO.Path.GetTempPath() + "PrintLabel";
            }
        }

        public PrintLabel()
        {
            if (!System.IO.Directory.Exists(TemporaryDirectory))
            {
                System.IO.Directory.CreateDirectory(TemporaryDirectory);
            }

            if (filelog == null)
            {
                filelog =new ApplicationLog(TemporaryDirectory + "\\filelog.txt");
            }

            // Reassigns ZebraPrinter's static debug handler each time an instance is constructed.
            ZebraPrinter.DebugMessageHandler=new ZebraPrinter.DebugMessageEvent(WriteDebugMessage);
        }

        public void PrintImage(Image image, string printername, int resolution, int width, int height,
            int leftfield, int topfield, string barcode, string epc, bool tidserialize, int count)
        {
            // Имя файла изображения не должно выводить его из временного каталога.
            barcode = string.Join("_", barcode.Split(System.IO.Path.GetInvalidFileNameChars()));
            // Copies the caller's image into a new bitmap, so the caller keeps and disposes its
            // own image.
            DrawImage = new Bitmap(image);

            if (RfidPrintersHelper.IsRfidPrinter(printername))
            {
                // Размеры изображения в точках принтера (размеры бумаги заданы в сотых долях дюйма)
                SizeF pageSize = new SizeF(width * resolution * 0.01f, height * resolution * 0.01f);
                // Truncates to whole dots. For example, 400 hundredths of an inch at 203 dpi gives
                // 812 dots.
                var newimage = new Bitmap((int)pageSize.Width, (int)pageSize.Height);
                newimage.SetResolution(resolution, resolution);

                using (var gp = Graphics.FromImage(newimage))
                {
                    gp.FillRectangle(Brushes.White, 0, 0, newimage.Width, newimage.Height);

                    gp.DrawImage(DrawImage, 0, 0);
                }

                newimage.Save(System.IO.Path.Combine(TemporaryDirectory, "Изображение для печати (" + barcode + ").png"), System.Drawing.Imaging.ImageFormat.Png);

                string ipaddress = ZebraPrinter.GetIPAddress(printername);
                WriteDebugMessage("Printer address: " + ipaddress);
                // Width and height are sent in millimetres. For example, 400 hundredths of an inch
                // × 0.254 = 101.6, which rounds to 102.
                ZebraPrinter.Print(ipaddress, 9100, count, newimage, resolution,
                    (int)Math.Round(width * 0.254f),
                    (int)Math.Round(height * 0.254f),
                    leftfield, topfield,
                    epc, tidserialize, false, false);
                newimage.Dispose();
            }
            else
            {
                // The count argument is not used on this route, so each call prints one page.
                DrawImage.Save(System.IO.Path.Combine(TemporaryDirectory,
                    "Изображение для печати (" + barcode + ").png"),
                    System.Drawing.Imaging.ImageFormat.Png);

                var printdocument = new PrintDocument();

                printdocument.PrintPage += this.PrintDocument_PrintPage;
                printdocument.PrinterSettings.PrinterName = printername;
                printdocument.DefaultPageSettings.PrinterResolution.X = resolution;
                printdocument.DefaultPageSettings.PrinterResolution.Y = resolution;

                // PaperSize takes hundredths of an inch, the same unit as width and height.
                printdocument.DefaultPageSettings.PaperSize = new PaperSize("Custom", width, height);
                printdocument.Print();
                printdocument.Dispose();
            }
            DrawImage.Dispose();
        }

        public string SendZplCommand(string printername, string command)
        {
            string ipaddress = ZebraPrinter.GetIPAddress(printername);
            WriteDebugMessage("Printer address: " + ipaddress);
            // Returns the printer's reply to the command, sent to port 9100 of the address
            // resolved from the printer name.
            return ZebraPrinter.SendZplCommand(ipaddress, 9100, command, true);
        }

        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            e.Graphics.DrawImage(DrawImage, 0, 0);
        }

        /// <summary>
        /// Relies on a constructor having created filelog before the first message is written.
        /// </summary>
        private static void WriteDebugMessage(string msg)
        {
            filelog.WriteMessage(msg);
        }
    }
}
