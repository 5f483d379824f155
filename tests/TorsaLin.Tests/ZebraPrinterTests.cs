using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace TorsaLin.Tests
{
    /// <summary>
    /// The RFID printer lookups and ZPL jobs, against the ZD500R stand-in and its registry entries.
    /// </summary>
    public class ZebraPrinterTests
    {
        const string Epc = "302DB6CED400C5606B252F45";

        [Fact]
        public void PrinterModelAndAddressFromSpoolerRegistry()
        {
            // A CL4NX takes RFID commands but has no chip serialization; its port names a host.
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers\\Shelf CL4NX\\DsSpooler"))
            {
                // The test expects the driver name to decide RFID and serialization support, and
                // the port name to lead to the monitor key whose HostName becomes the address.
                key.SetValue("driverName", "SATO CL4NX 203dpi");
                key.SetValue("portName", new[] { "SHELF_PORT" }, RegistryValueKind.MultiString);
            }
            using (var key = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\SATOV6 Advanced Port Monitor\\Ports\\SHELF_PORT"))
            {
                key.SetValue("HostName", "shelf-printer");
            }

            Assert.True(RfidPrintersHelper.IsRfidPrinter("ZD500R"));
            Assert.True(RfidPrintersHelper.ChipSerializationSupport("ZD500R"));
            Assert.True(RfidPrintersHelper.IsRfidPrinter("Shelf CL4NX"));
            Assert.False(RfidPrintersHelper.ChipSerializationSupport("Shelf CL4NX"));
            // Office, which has no RFID entries, is neither an RFID printer nor has an address.
            Assert.False(RfidPrintersHelper.IsRfidPrinter("Office"));
            Assert.False(RfidPrintersHelper.ChipSerializationSupport("Office"));

            Assert.Equal("127.0.0.1", ZebraPrinter.GetIPAddress("ZD500R"));
            Assert.Equal("shelf-printer", ZebraPrinter.GetIPAddress("Shelf CL4NX"));
            Assert.Null(ZebraPrinter.GetIPAddress("Office"));
        }

        [Fact]
        public void PrintReturnsTheTagsThatThePrinterReports()
        {
            using (var label = new Bitmap(406, 203))
            {
                var address = ZebraPrinter.GetIPAddress("ZD500R");
                // The last two flags ask for the EPC and TID to be read back. Each tag comes back
                // as (tid, epc), with an empty string for a part that was not asked for.
                var tags = ZebraPrinter.Print(address, 9100, 1, label, 203, 51, 25, 0, 0, Epc, false, true, true);
                Assert.Equal(Epc, tags.Single().epc);
                Assert.Matches("^E2[0-9A-F]{22}$", tags.Single().tid);
                // Either one read back alone.
                Assert.Equal((string.Empty, Epc), ZebraPrinter.Print(address, 9100, 1, label, 203, 51, 25, 0, 0, Epc, false, true, false).Single());
                Assert.Matches("^E2[0-9A-F]{22}$", ZebraPrinter.Print(address, 9100, 1, label, 203, 51, 25, 0, 0, Epc, false, false, true).Single().tid);

                // Without a read-back nothing is awaited; 300 dpi is 12 dots a millimetre.
                var job = Host.ZebraJobs(1, () => Assert.Empty(ZebraPrinter.Print(address, 9100, 1, label, 300, 51, 25, 2, 1, Epc, false, false, false))).Single();
                Assert.Contains("^PW612", job);
                Assert.Contains("^FO24,12^XGR:SSGFX000.GRF", job);
            }
        }

        [Fact]
        public void JobIsRefusedWhenTheHeadIsUpOrTheRibbonIsOut()
        {
            // String 2 of ~HS is mmm,n,o,p,...: o is the head-up flag and p the ribbon-out flag.
            Assert.Equal("Поднята головка", RefusalFor("001,0,1,0,1,2,6,0,00000000,1,000"));
            Assert.Equal("Закончилась красящая лента", RefusalFor("001,0,0,1,1,2,6,0,00000000,1,000"));
        }

        static string RefusalFor(string status2)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // The fake printer reads the query, writes three STX/ETX-framed status lines (only
                // the second one varies), then reads until the client closes.
                var printer = Task.Run(() =>
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        stream.Read(new byte[64], 0, 64);
                        var status = System.Text.Encoding.ASCII.GetBytes("\x02" + "030,0,0,0406,000,0,0,0,000,0,0,0\x03\r\n\x02" + status2 + "\x03\r\n\x02" + "1234,0\x03\r\n");
                        stream.Write(status, 0, status.Length);
                        while (stream.Read(new byte[64], 0, 64) > 0) { }
                    }
                });
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var refusal = Assert.Throws<Exception>(() => ZebraPrinter.SendZplCommand("127.0.0.1", port, "^XA^FO0,0^FDx^FS^XZ", false));
                // Waiting surfaces any exception thrown inside the fake printer's task.
                printer.Wait();
                return refusal.Message;
            }
            finally
            {
                // Stopping in finally frees the port even when the assertion throws.
                listener.Stop();
            }
        }
    }
}
