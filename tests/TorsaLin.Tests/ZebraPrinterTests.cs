using System.Drawing;
using System.Linq;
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
                var tags = ZebraPrinter.Print(address, 9100, 1, label, 203, 51, 25, 0, 0, Epc, false, true, true);
                Assert.Equal(Epc, tags.Single().epc);
                Assert.Matches("^E2[0-9A-F]{22}$", tags.Single().tid);

                // Without a read-back nothing is awaited; 300 dpi is 12 dots a millimetre.
                var job = Host.ZebraJobs(1, () => Assert.Empty(ZebraPrinter.Print(address, 9100, 1, label, 300, 51, 25, 2, 1, Epc, false, false, false))).Single();
                Assert.Contains("^PW612", job);
                Assert.Contains("^FO24,12^XGR:SSGFX000.GRF", job);
            }
        }
    }
}
