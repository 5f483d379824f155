/*
 * Runs the five print components as the host would, through Host helpers. It checks that the
 * late-binding interface reports each public method's parameter count and return flag, and that
 * both printers and their label sizes are listed. It checks that each component's output reaches
 * the ZD500R as ZPL with the expected graphic and RFID write commands, or reaches the Office queue
 * as PostScript. The ZPL template tests also check the TID and EPC text read back from the
 * printer, and the Russian refusal messages.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TorsaLin.Tests
{
    /// <summary>
    /// The five components as 1C:Enterprise reaches them, printing on the CUPS queues and the
    /// ZD500R stand-in that stubs/setup-printers.sh starts.
    /// </summary>
    public class ComponentTests
    {
        /// <summary>
        /// Paper name of the 2 x 1 inch label, as the ZD500R lists it.
        /// </summary>
        const string Label = "2.00x1.00\"";
        /// <summary>
        /// Thirteen digits with a valid EAN-13 check digit: the odd places sum to 24, the even
        /// places to 31, times 3 gives 93, 117 in all, and 10 minus 7 is 3.
        /// </summary>
        const string Barcode = "4601234567893";
        static readonly string Xps = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "label.xps");

        [Theory]
        [InlineData(typeof(PrintImageFile))]
        [InlineData(typeof(PrintImageBytes))]
        [InlineData(typeof(PrintHtmlFile))]
        [InlineData(typeof(PrintXpsFile))]
        [InlineData(typeof(PrintZplTemplate))]
        public void HostFindsEveryPublicMethodByName(Type type)
        {
            // Created directly, so the COM interfaces are reached as plain .NET casts.
            var component = Activator.CreateInstance(type);
            var info = new object[1];
            ((IInitDone)component).GetInfo(ref info);
            Assert.Equal(1000, info[0]);
            var extender = (ILanguageExtender)component;
            string name = null;
            extender.RegisterExtensionAs(ref name);
            Assert.Equal("print", name);
            // Only methods declared on the component class itself are checked, not inherited ones.
            foreach (var method in type.GetMethods().Where(m => m.DeclaringType == type))
            {
                // Starting values that a correct answer must overwrite: -1 for the number, and
                // true for the return flag of void methods.
                int number = -1, count = -1;
                var hasRetVal = true;
                extender.FindMethod(method.Name, ref number);
                extender.GetNParams(number, ref count);
                extender.HasRetVal(number, ref hasRetVal);
                Assert.Equal(method.GetParameters().Length, count);
                Assert.Equal(method.ReturnType != typeof(void), hasRetVal);
            }
        }

        [Theory]
        [InlineData("PrintImageFile")]
        [InlineData("PrintImageBytes")]
        [InlineData("PrintHtmlFile")]
        [InlineData("PrintXpsFile")]
        [InlineData("PrintZplTemplate")]
        public void PrintersAndLabelSizes(string component)
        {
            // Output order is not fixed, so blank lines are dropped and the names sorted before
            // comparing.
            Assert.Equal(new[] { "Office", "ZD500R" }, Host.Call(component, "GetPrintersList").Split('\n').Where(line => line.Length > 0).OrderBy(line => line));
            Assert.Contains(Label, Host.Call(component, "GetLabelSizes", "ZD500R").Split('\n'));
            Assert.Contains("A5", Host.Call(component, "GetLabelSizes", "Office").Split('\n'));
        }

        [Fact]
        public void ImageFileGoodLabelsOnRfidPrinter()
        {
            var image = Host.Image(100, 50);
            // Unix-time serials: a job a label, its EPC written with ^RFW.
            var jobs = Host.ZebraJobs(2, () => Host.Call("PrintImageFile", "PrintGoodLabel", image, "ZD500R", Label, Barcode, "2", "0"));
            Assert.Equal(2, jobs.Length);
            Assert.All(jobs, job =>
            {
                // 2 x 1 inches at 203 dpi: 406 x 203 dots, 51 bytes a row; 51 mm at 8 dots/mm.
                Assert.Contains("^PW408", job);
                // 10353 is 51 bytes a row times 203 rows.
                Assert.Contains("~DGR:SSGFX000.GRF,10353,51,:B64:", job);
                // Only the fixed start of the EPC and the hex length are matched, since the tail
                // follows the serial.
                Assert.Matches("\\^RFW,H,,,A\\^FD302DB6CED400C5[67][0-9A-F]{9}\\^FS\\^PQ1,", job);
            });
            // TID serialization: one job for all labels, serialized by the printer from the chip.
            var tidJob = Host.ZebraJobs(1, () => Host.Call("PrintImageFile", "Print", image, "ZD500R", "", Barcode, "1")).Single();
            Assert.Contains("^RU^RFW,H,1,2,1^FD3400^FS^RFW,H,2,8,1^FD302DB6CED400C540^FS^RFW,H^FD#F^FS^PQ1,", tidJob);
        }

        [Fact]
        public void ImageFileCapitalLabelsEncodeInventoryNumber()
        {
            var image = Host.Image(100, 50);
            var digits = Host.ZebraJobs(1, () => Host.Call("PrintImageFile", "PrintCapitalLabel", image, "ZD500R", Label, "12345", "0")).Single();
            // With encodeascii 0 the inventory number fills a 16-hex-digit EPC, zero-padded on the
            // left.
            Assert.Contains("^RFW,H,,,A^FD0000000000123457^FS", digits);
            var ascii = Host.ZebraJobs(1, () => Host.Call("PrintImageFile", "PrintCapitalLabel", image, "ZD500R", Label, "ИНВ-7", "1")).Single();
            // With encodeascii 1 the five characters of ИНВ-7 become five bytes after a zero byte,
            // one byte even for each Cyrillic letter.
            Assert.Contains("^RFW,H,,,A^FD00C8CDC22D37^FS", ascii);
        }

        [Fact]
        public void ImageFileOnOrdinaryPrinter()
        {
            var image = Host.Image(120, 60);
            // On Office the job arrives as one PostScript page; tidserialize 1 does not refuse it,
            // unlike PrintZplTemplate on the same printer.
            var page = Host.OfficePage(() => Host.Call("PrintImageFile", "PrintGoodLabel", image, "Office", "", Barcode, "1", "1"));
            Assert.StartsWith("%!PS-Adobe", page);
            Assert.Contains("%%Pages: 1", page);
            Assert.StartsWith("%!PS-Adobe", Host.OfficePage(() => Host.Call("PrintImageFile", "PrintCapitalLabel", image, "Office", "A5", "12345", "1")));
        }

        [Fact]
        public void ImageBytesPrintOnBothPrinters()
        {
            // The @ prefix makes the caller read the file and pass its bytes to the byte[]
            // parameter.
            var image = "@" + Host.Image(100, 50);
            var job = Host.ZebraJobs(1, () => Host.Call("PrintImageBytes", "Print", image, "ZD500R", Label, Barcode, "0")).Single();
            // [\s\S]* lets the match run across the lines between the graphic download and the EPC
            // write.
            Assert.Matches(@"~DGR:SSGFX000\.GRF,10353,51,[\s\S]*\^FD302DB6CED400C5", job);
            Assert.Contains("^FD0000000000123457^FS", Host.ZebraJobs(1, () => Host.Call("PrintImageBytes", "PrintCapitalLabel", image, "ZD500R", Label, "12345", "0")).Single());
            Assert.StartsWith("%!PS-Adobe", Host.OfficePage(() => Host.Call("PrintImageBytes", "PrintGoodLabel", image, "Office", "", Barcode, "1", "0")));
        }

        [Fact]
        public void XpsFilePrintsItsFirstPage()
        {
            var job = Host.ZebraJobs(1, () => Host.Call("PrintXpsFile", "Print", Xps, "ZD500R", Label, Barcode, "0")).Single();
            Assert.Contains("^FD302DB6CED400C5", job);
            // The XPS page is 2 x 1 inches: the label at 203 dpi.
            using (var page = System.Drawing.Image.FromFile(Path.Combine(Path.GetTempPath(), "PrintLabel", "label1.png")))
            {
                // The first page was rendered to label1.png in a PrintLabel folder under the temp
                // path, where this reads it back.
                Assert.Equal(new System.Drawing.Size(406, 203), page.Size);
            }
            Assert.Contains("^RFW,H,,,A^FD0000000000123457^FS", Host.ZebraJobs(1, () => Host.Call("PrintXpsFile", "PrintCapitalLabel", Xps, "ZD500R", Label, "12345", "0")).Single());
            Assert.StartsWith("%!PS-Adobe", Host.OfficePage(() => Host.Call("PrintXpsFile", "PrintGoodLabel", Xps, "Office", "", Barcode, "1", "0")));
        }

        [Fact]
        public void ZplTemplateIsFilledSentAndAnswered()
        {
            var template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "label.zpl");
            string reply = null;
            // Arguments are one key NAME with the value Milk, 3 copies and tidserialize 1; the
            // lambda also keeps the method's returned text.
            var job = Host.ZebraJobs(1, () => reply = Host.Call("PrintZplTemplate", "PrintGoodLabel", "ZD500R", template, Barcode, "NAME", "Milk", "3", "1")).Single();
            // Milk goes out hex-escaped under ^FH, one _XX per character.
            Assert.Contains("^FH^FD_4D_69_6C_6B^FS", job);
            Assert.Contains("^PQ3", job);
            // The reply is the TID and then the EPC read back through the printer's ^HV answers,
            // ending in CRLF.
            Assert.Matches("^TID:E2[0-9A-F]{22}EPC:302DB6CED400C540[0-9A-F]{8}\r\n", reply);

            // A template named without a folder is taken from beside the component; Unix-time
            // serials send a job a label and join the replies.
            var replies = Host.Call("PrintZplTemplate", "PrintGoodLabel", "ZD500R", "label.zpl", Barcode, "", "", "2", "0");
            // Empty key and value lists, 2 copies and tidserialize 0 give two EPC entries.
            Assert.Equal(2, Regex.Matches(replies, "EPC:302DB6CED400C5[67]").Count);

            // A printer without chip serialization prints with Unix-time serials too.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers\\Dock CL4NX\\DsSpooler"))
            {
                key.SetValue("driverName", "SATO CL4NX 203dpi");
                key.SetValue("portName", new[] { "IP_127.0.0.1" }, Microsoft.Win32.RegistryValueKind.MultiString);
            }
            Assert.Matches("EPC:302DB6CED400C5[67]", Host.Call("PrintZplTemplate", "PrintGoodLabel", "Dock CL4NX", "label.zpl", Barcode, "", "", "1", "0"));
        }

        [Fact]
        public void ZplTemplateRefusals()
        {
            // One template is empty, and the other has an {epc} placeholder but no ^HV command, so
            // the printer sends nothing back.
            var empty = Path.GetTempFileName();
            var silent = Path.GetTempFileName();
            File.WriteAllText(silent, "^XA^FO0,0^FD{epc}^FS^XZ");
            // Each call passes one key, name, so the values "x,y" make the key and value counts
            // differ.
            Func<string, string, string, string> print = (printer, template, values) =>
                Host.Refusal("PrintZplTemplate", "PrintGoodLabel", printer, template, Barcode, "name", values, "1", "1");

            // Refusals are matched by fragments of their Russian messages: no serialization on
            // Office, template not found, empty template, counts not equal, and no data received.
            Assert.Contains("не поддерживает сериализацию", print("Office", silent, "x"));
            Assert.Contains("не найден", print("ZD500R", "/tmp/no-such-template.zpl", "x"));
            Assert.Contains("пустой", print("ZD500R", empty, "x"));
            Assert.Contains("равным", print("ZD500R", silent, "x,y"));
            Assert.Contains("Не были получены данные", print("ZD500R", silent, "x"));
        }
    }
}
