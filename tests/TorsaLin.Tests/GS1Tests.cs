/*
 * Checks the GS1 conversions: building SGTIN-96 and GIAI-96 codes from barcodes, short URIs and
 * hex EPCs, adding serials to an EPC (given numbers, Unix time or a chip TID), GS1 check digits,
 * and the SqlFunctions entry points that take the company prefix as an argument. The constructor
 * sets the static GS1Standard.CompanyPrefixHandler. xUnit builds a new class instance for each
 * test, so the handler is in place before every test body runs. The last test checks that
 * concurrent SQL calls with different prefixes do not take each other's prefix from any state they
 * share.
 */
using System;
using Xunit;

namespace TorsaLin.Tests
{
    public class GS1Tests
    {
        // GTIN 4601234567893 with company prefix 460123456 (partition 3) and item reference 0789.
        const string Epc = "302DB6CED400C540";

        public GS1Tests()
        {
            // Null gets a fixed prefix. Any other barcode loses its first character and keeps the
            // next nine, so 04601234567893 gives 460123456. A string shorter than ten characters
            // would make Substring throw.
            GS1Standard.CompanyPrefixHandler = barcode => barcode == null ? "460123456" : barcode.Substring(1, 9);
        }

        [Fact]
        public void GtinBarcodeAndUriEncodeToSgtin96()
        {
            // The 13-digit barcode comes back padded to 14 digits. Epc holds no serial and is 16
            // hex digits long.
            var sgtin = GS1Standard.CreateGS1Standard("4601234567893", EncodingSchemes.Sgtin96);
            Assert.Equal(Epc, sgtin.Epc);
            Assert.Equal("04601234567893", sgtin.Barcode);
            Assert.Equal("sgtin-96:1.460123456.0789", sgtin.Uri);

            // The short URI reads filter.prefix.item.serial. Serial 12345 is hex 3039, so
            // SerializedEpc is 24 hex digits ending in 00003039.
            var fromUri = (Sgtin96)GS1Standard.CreateGS1Standard("1.460123456.0789.12345", EncodingSchemes.Sgtin96);
            Assert.Equal(Epc, fromUri.Epc);
            Assert.Equal("302DB6CED400C54000003039", fromUri.SerializedEpc);

            // A GTIN-8 takes the eight digits after the indicator of its GTIN-14 as prefix: partition 4.
            var gtin8 = GS1Standard.CreateGS1Standard("12345670", EncodingSchemes.Sgtin96);
            Assert.Equal("sgtin-96:1.00000123.04567", gtin8.Uri);
            Assert.Equal("00000012345670", gtin8.Barcode);
        }

        [Fact]
        public void BarcodeOfOtherLengthOrUnsplittableUriIsRefused()
        {
            // Both refusals are InvalidBarcodeException and quote the input. The URI has a filter
            // and a prefix but no item reference, so it cannot be split.
            var barcode = Assert.Throws<InvalidBarcodeException>(() => GS1Standard.CreateGS1Standard("46012345678", EncodingSchemes.Sgtin96));
            Assert.Contains("Штрих-код \"46012345678\" не соответствует стандарту GS1.", barcode.Message);
            var uri = Assert.Throws<InvalidBarcodeException>(() => GS1Standard.CreateGS1Standard("1.460123456", EncodingSchemes.Sgtin96));
            Assert.Contains("URI \"1.460123456\" не соответствует стандарту GS1.", uri.Message);
        }

        [Fact]
        public void EpcDecodesToItsScheme()
        {
            // Without a scheme, the EPC header decides the type: 30 gives Sgtin96 and 34 gives
            // Giai96.
            var sgtin = (Sgtin96)GS1Standard.CreateGS1Standard("302DB6CED400C54000003039");
            Assert.Equal("1.460123456.0789.12345", sgtin.UriShort);
            Assert.Equal("12345", sgtin.Serial);
            var giai = GS1Standard.CreateGS1Standard("340DB6CED400000000003039");
            Assert.IsType<Giai96>(giai);
            Assert.Equal("giai-96:0.460123456.0000000000012345", giai.Uri);
        }

        [Fact]
        public void UnknownSchemeOrPartitionIsRefused()
        {
            // Header 31 matches no scheme. 14 hex digits is neither of the 16 and 24 accepted
            // elsewhere.
            Assert.Contains("Неправильная схема кодировки EPC кода.", Assert.Throws<Exception>(() => GS1Standard.CreateGS1Standard("3100000000000000")).Message);
            Assert.Contains("Неверная длина EPC кода.", Assert.Throws<Exception>(() => GS1Standard.CreateGS1Standard("302DB6CED400C5")).Message);
            // Partition 7 has no table entry.
            Assert.Contains("Неправильное значение разделителя.", Assert.Throws<Exception>(() => GS1Standard.CreateGS1Standard("301CB6CED400C540")).Message);
        }

        [Fact]
        public void Sgtin96FormsRoundTrip()
        {
            var sgtin = (Sgtin96)GS1Standard.CreateGS1Standard("302DB6CED400C54000003039");
            Assert.Equal("302DB6CED400C54000003039", sgtin.SerializedEpc);
            // The bits start with 00110000 (header 30) and then 001, the filter value 1 seen in
            // the URI.
            Assert.Equal(96, sgtin.BinaryString.Length);
            Assert.StartsWith("00110000001", sgtin.BinaryString);
            Assert.Equal("1.460123456.0789.12345", Sgtin96.GetSgtin96FromBinary(sgtin.BinaryString).UriShort);
            Assert.Equal("36DB3B500315", sgtin.GtinHex);
            Assert.Equal(Epc, Sgtin96.GetSgtin96ByHexGtin("36DB3B500315").Epc);
            // A GTIN hex that is too short, or a binary string that is too short, gives null here
            // instead of throwing.
            Assert.Null(Sgtin96.GetSgtin96ByHexGtin("36DB3B5003"));
            Assert.Null(Sgtin96.GetSgtin96FromBinary("0101"));
        }

        [Fact]
        public void EpcSerialization()
        {
            Assert.Equal("302DB6CED400C54000003039", EpcSerializer.Serialize(Epc, 12345));
            // The SGTIN-96 serial has 38 bits, and its top six share the last byte of the 16-digit
            // Epc. Here the serial is 7 << 30 | 5 = 0x1C0000005, so that byte rises from 40 to 41,
            // followed by C0000005.
            Assert.Equal("302DB6CED400C541C0000005", EpcSerializer.Serialize(Epc, 7, 5));

            // Unix seconds in the low 35 bits of the serial, and bit 37 set as a marker.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var byTime = EpcSerializer.SerializeByUnixTime(Epc);
            // Substring(14) takes the last ten hex digits (40 bits), and the mask keeps the 38-bit
            // serial.
            var serial = Convert.ToUInt64(byTime.Substring(14), 16) & ((1UL << 38) - 1);
            Assert.Equal(1UL << 37, serial & ~((1UL << 35) - 1));
            Assert.InRange((long)(serial & ((1UL << 35) - 1)), now, now + 2);

            // Serial 0 is refused outright, and a GIAI-96 EPC takes no serial at all.
            Assert.Equal("Неверный серийный номер", Assert.Throws<Exception>(() => EpcSerializer.Serialize(Epc, 0)).Message);
            Assert.Contains("не поддерживает серийный номер", Assert.Throws<Exception>(() => EpcSerializer.Serialize("340DB6CED400000000003039", 5)).Message);
        }

        [Fact]
        public void SerializationByTid()
        {
            Assert.Equal("302DB6CED400C56AB091A7FF", EpcSerializer.SerializeByTid(Epc, "E280117020000" + "7FF12340056"));
            Assert.Equal("302DB6CED400C57712345678", EpcSerializer.SerializeByTid(Epc, "e20034120000000F12345678"));
            // NXP: the model digit's hex value (9 or A) goes into the serial, so the two chips differ.
            Assert.Equal("302DB6CED400C57A20000001", EpcSerializer.SerializeByTid(Epc, "E2806906200000012345678A"));
            Assert.Equal("302DB6CED400C57C20000001", EpcSerializer.SerializeByTid(Epc, "E2806A06200000012345678A"));

            // Changing the model digits or the vendor digits of an accepted TID makes it throw. A
            // four-digit TID gets the specific message.
            Assert.Throws<Exception>(() => EpcSerializer.SerializeByTid(Epc, "E2801999200000012345678A"));
            Assert.Throws<Exception>(() => EpcSerializer.SerializeByTid(Epc, "E2999906200000012345678A"));
            Assert.Equal("Чип метки не поддерживает сериализацию по TID.", Assert.Throws<Exception>(() => EpcSerializer.SerializeByTid(Epc, "3000")).Message);
        }

        [Fact]
        public void Giai96FromFieldsEpcAndBarcode()
        {
            // From the fields, Barcode is the prefix followed by the asset number padded to 16
            // digits, 25 digits in all.
            var giai = new Giai96("460123456", "12345");
            Assert.Equal("340DB6CED400000000003039", giai.Epc);
            Assert.Equal("4601234560000000000012345", giai.Barcode);
            Assert.Equal("giai-96:0.460123456.12345", giai.Uri);
            Assert.Equal("4601234560000000000012345", new Giai96("340DB6CED400000000003039", GS1Format.Epc).Barcode);
            Assert.Equal("340DB6CED400000000003039", GS1Standard.CreateGS1Standard("4601234560000000000012345", EncodingSchemes.Giai96).Epc);

            // Each field check has its own message: empty prefix, non-digit asset number, and a
            // five-digit prefix.
            Assert.Equal("Префикс компании не указан.", Assert.Throws<Exception>(() => new Giai96("", "1")).Message);
            Assert.Equal("Инвентарный номер может содержать только цифры.", Assert.Throws<Exception>(() => new Giai96("460123456", "12A")).Message);
            Assert.Equal("Неправильная длина префикса компании.", Assert.Throws<Exception>(() => new Giai96("46012", "1")).Message);
            // A 24-digit barcode does not match the 25-digit GIAI form, so it is refused.
            Assert.Throws<InvalidBarcodeException>(() => GS1Standard.CreateGS1Standard("460123456000000000012345", EncodingSchemes.Giai96));
        }

        [Fact]
        public void CheckDigit()
        {
            // Weights 3 and 1 alternate from the right. For 460123456789 the products sum to 117,
            // so the digit is 120 - 117 = 3. For 55 the sum is 5*3 + 5 = 20, giving 0.
            Assert.Equal("3", GS1Standard.CheckDigitCalculate("460123456789"));
            Assert.Equal("0", GS1Standard.CheckDigitCalculate("55"));
            Assert.True(GS1Standard.CheckBarcodeDigit("4601234567893"));
            Assert.False(GS1Standard.CheckBarcodeDigit("4601234567894"));
            // A barcode that is too short throws rather than returning false.
            Assert.Throws<InvalidBarcodeException>(() => GS1Standard.CheckBarcodeDigit("123"));
        }

        [Fact]
        public void SqlServerFunctions()
        {
            Assert.Equal("36DB3B500315", SqlFunctions.GetHexGtin("4601234567893", "460123456"));
            Assert.Equal(Epc, SqlFunctions.GetEpcFromBarcode("4601234567893", "460123456", "Sgtin96"));
            Assert.Equal("302DB6CED400C541C0000005", SqlFunctions.SerializeEpc(Epc, 7, 5));
            SqlFunctions.GenerateGiaiEpcAndBarcode("460123456", "12345", out var epc, out var barcode);
            Assert.Equal(("340DB6CED400000000003039", "4601234560000000000012345"), (epc, barcode));
            // GetUri handles a 12-digit GTIN hex (three-part URI) and a 24-digit EPC (with
            // serial). Input it cannot read is returned unchanged.
            Assert.Equal("1.460123456.0789", SqlFunctions.GetUri("36DB3B500315"));
            Assert.Equal("1.460123456.0789.12345", SqlFunctions.GetUri("302DB6CED400C54000003039"));
            Assert.Equal("XYZ", SqlFunctions.GetUri("XYZ"));
            Assert.Equal("302DB6CED400C541C0000005", SqlFunctions.SerializeByHexGtin("36DB3B500315", 7, 5));
            Assert.Null(SqlFunctions.SerializeByHexGtin("36DB3B500315", 7, 0));
            Assert.True(SqlFunctions.CheckBarcodeDigit("4601234567893"));
        }

        [Fact]
        public void ConcurrentSqlCallsKeepTheirOwnCompanyPrefixes()
        {
            // Prefix 4601234 is partition 5, so the EPC differs from the 460123456 one.
            var epcs = new[] { Epc, SqlFunctions.GetEpcFromBarcode("4601234567893", "4601234", "Sgtin96") };
            Assert.NotEqual(epcs[0], epcs[1]);
            // There are 20000 parallel calls with alternating prefixes. Each must get its own EPC,
            // so no call may pick up the prefix passed to another.
            System.Threading.Tasks.Parallel.For(0, 20000, i =>
                Assert.Equal(epcs[i % 2], SqlFunctions.GetEpcFromBarcode("4601234567893", i % 2 == 0 ? "460123456" : "4601234", "Sgtin96")));
        }
    }
}
