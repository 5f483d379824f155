/*
 * Converts SGTIN-96 codes between a GTIN barcode, a dotted URI and a hex EPC, optionally carrying
 * a serial. Each constructor runs one decoder, which fills company prefix, partition, indicator,
 * item reference and possibly filter and serial; GS1Standard.Initialize then rebuilds every
 * representation from those fields. The EPC built here is 16 hex digits (64 bits) with no serial;
 * EpcSerializer appends a serial to make the 24-digit form, which SerializedEpc and
 * BinaryFormation use when Serial is set. Bit positions count from the least significant end, as
 * ByteArray does.
 */
namespace TorsaLin
{
    using System;

    public class Sgtin96 : GS1Standard
    {
        private const byte DEFAULT_FILTER = 1;
        private const int GTIN8_COMPANY_PREFIX = 8;
        private byte filter = DEFAULT_FILTER;
        private string serial;
        private string indicator;
        private string itemReference;

        #region GS1STANDARD
        public override EncodingSchemes EncodingScheme
        {
            get { return EncodingSchemes.Sgtin96; }
        }

        public string SerializedEpc
        {
            get
            {
                // Without a serial this is the plain 16-digit EPC; with one, EpcSerializer appends
                // it to give 24 digits.
                return string.IsNullOrEmpty(Serial) ? this.Epc : EpcSerializer.Serialize(this.Epc, Convert.ToUInt64(this.Serial));
            }
        }

        public string Serial
        {
            get { return this.serial; }
        }

        public override byte Filter
        {
            get { return this.filter; }
        }

        public string GtinHex
        {
            get
            {
                var epcArr = new ByteArray(this.Epc);
                // Reads bits 6..52: reference, prefix and the 3-bit partition value, 47 bits or 12
                // hex digits; filter and scheme are left out, and GetSgtin96ByHexGtin puts them
                // back.
                return epcArr.GetHexValue(6, this.partition.ReferenceBits + this.partition.CompanyPrefixBits + 3);
            }
        }
        #endregion

        #region CONSTRUCTORS

        public Sgtin96()
        {
            this.Initialize();
        }

        public Sgtin96(string code, GS1Format format)
        {
            switch (format)
            {
                case GS1Format.Epc:
                    this.EpcDecoding(code);
                    break;
                case GS1Format.Barcode:
                    this.BarcodeDecoding(code);
                    break;
                case GS1Format.Uri:
                    this.UriDecoding(code);
                    break;
            }
            // Runs after decoding because every formation step reads the fields the decoder just
            // set.
            this.Initialize();
        }
        #endregion

        #region PRIVATE METHODS

        protected override void BarcodeDecoding(string barcode)
        {
            if (!GS1Standard.IsValidGTINBarcode(barcode))
            {
                throw new InvalidBarcodeException();
            }
            string gtin14 = this.GetGtin14(barcode);
            if (barcode.Length == GTIN8_COMPANY_PREFIX)
            {
                // For an 8-digit barcode the prefix is the eight characters after the indicator,
                // five of them padding zeros, which gives partition 4.
                this.companyPrefix = gtin14.Substring(1, GTIN8_COMPANY_PREFIX);
            }
            else
            {
                // Other lengths ask CompanyPrefixHandler, passing the 14-digit form.
                this.companyPrefix = Sgtin96.GetCompanyPrefix(gtin14);
            }
            this.partition = this.PartitionByPrefix(this.companyPrefix);
            this.indicator = gtin14.Substring(0, 1);
            // Example: with a 7-digit prefix ReferenceLength is 6, so the item reference is the 5
            // digits after indicator and prefix, and the final check digit is dropped.
            this.itemReference = gtin14.Substring(this.partition.CompanyPrefixLength + 1, this.partition.ReferenceLength - 1);
        }

        protected override void EpcDecoding(string epc)
        {
            // Accepts 16 digits without serial or 24 with one; for 24 the last 10 digits carry the
            // serial and only the first 16 are decoded below.
            if (epc.Length != 16)
            {
                if (epc.Length == 24)
                {
                    this.GetSerial(epc.Substring(14));
                }
                else
                {
                    throw new Exception("Неверная длина EPC кода.");
                }
            }
            epc = epc.Substring(0, 16);
            this.partition = this.PartitionByEpc(epc);
            var epcArray = new ByteArray(epc);
            // Layout from bit 0: 6 bits kept for the serial, then reference, prefix, partition at
            // 50..52, filter at 53..55 and the scheme byte at 56..63.
            this.filter = Convert.ToByte(epcArray.GetValue(6 + this.partition.ReferenceBits + this.partition.CompanyPrefixBits + 3, 3));
            // The D format restores leading zeros up to the prefix's digit count.
            this.companyPrefix = epcArray.GetValue(6 + this.partition.ReferenceBits, this.partition.CompanyPrefixBits).ToString("D" + this.partition.CompanyPrefixLength.ToString());
            this.itemReference = epcArray.GetValue(6, this.partition.ReferenceBits).ToString("D" + this.partition.ReferenceLength.ToString());
            // The reference field carries the indicator as its first digit, so it is split off
            // here.
            this.indicator = this.itemReference.Substring(0, 1);
            this.itemReference = this.itemReference.Substring(1);
        }

        protected override void UriDecoding(string uri)
        {
            // Expected form is filter.prefix.indicator+itemReference with an optional .serial,
            // e.g. "1.1234567.012345.7"; any failure while reading the parts becomes
            // InvalidUriException.
            var splitUri = uri.Split(new char[] { '.' });
            if (splitUri.Length != 3 && splitUri.Length != 4)
            {
                throw new InvalidUriException();
            }
            try
            {
                this.filter = Convert.ToByte(splitUri[0]);
                this.companyPrefix = splitUri[1];
                this.indicator = splitUri[2].Substring(0, 1);
                this.itemReference = splitUri[2].Substring(1);
                if (splitUri.Length > 3)
                {
                    this.serial = splitUri[3];
                }
                this.partition = PartitionByPrefix(this.companyPrefix);
            }
            catch (Exception)
            {
                throw new InvalidUriException();
            }
        }

        protected override Partition PartitionByPrefix(string prefix)
        {
            return Partition.ByPrefixLength(prefix.Length, this.EncodingScheme);
        }

        protected override Partition PartitionByEpc(string epc)
        {
            // The partition value is the 3 bits at 50..52 of the 64-bit EPC.
            return Partition.ByPartitionValue((byte)((Convert.ToUInt64(epc, 16) >> 50) & 0b111), this.EncodingScheme);
        }

        private string GetGtin14(string barcode)
        {
            if (string.IsNullOrEmpty(barcode))
            {
                return string.Empty;
            }
            return barcode.PadLeft(14, '0');
        }

        #endregion
        #region PROTECTED METHODS

        protected override void UriFormation()
        {
            this.uriShort = this.Filter + "." + this.companyPrefix + "." + this.indicator + this.itemReference + (string.IsNullOrEmpty(this.Serial) ? "" : "." + this.Serial);
            this.uri = "sgtin-96:" + this.UriShort;
        }

        private void GetSerial(string hexSerial)
        {
            var serialArr = new ByteArray(hexSerial);
            // Keeps the low 38 bits of the 40-bit tail.
            this.serial = serialArr.GetValue(0, 38).ToString();
        }

        protected override string EpcFormation()
        {
            // 8 bytes: reference from bit 6, prefix above it, 14-bit header from bit 50; bits 0..5
            // stay zero and later receive the top serial bits in Concat.
            var epcArr = new ByteArray(8);
            epcArr.Set(Convert.ToUInt64(this.indicator + this.itemReference), 6);
            epcArr.Set(Convert.ToUInt64(this.companyPrefix), this.partition.ReferenceBits + 6);
            epcArr.Set(this.GetHeader(this.partition), this.partition.ReferenceBits + this.partition.CompanyPrefixBits + 6);
            return epcArr.ToHexString();
        }

        protected override string BarcodeFormation()
        {
            var infoPart = this.indicator + this.companyPrefix + this.itemReference;
            // Indicator, prefix and item reference make 13 digits; the check digit makes 14.
            return infoPart + GS1Standard.CheckDigitCalculate(infoPart);
        }

        protected override string BinaryFormation()
        {
            var epc = this.Epc;
            if (!string.IsNullOrEmpty(this.Serial))
            {
                epc = EpcSerializer.Serialize(this.Epc, System.Convert.ToUInt64(this.Serial));
            }
            var epcHex = new System.Text.StringBuilder();
            foreach (var ch in epc)
            {
                // Each hex digit becomes 4 bits, so a 24-digit serialized EPC yields 96
                // characters.
                epcHex.Append(System.Convert.ToString(System.Convert.ToInt32(ch.ToString(), 16), 2).PadLeft(4, '0'));
            }
            return epcHex.ToString();
        }

        #endregion

        #region STATIC

        public static Sgtin96 GetSgtin96ByHexGtin(string hexGtin)
        {
            if (string.IsNullOrEmpty(hexGtin) || hexGtin.Length != 12)
            {
                return null;
            }
            try
            {
                var epcArr = new ByteArray(8);
                // Bits from 6 take what GtinHex read out; filter 1 at bit 53 and the scheme byte
                // at bit 56 complete the header.
                epcArr.Set(Convert.ToUInt64(hexGtin, 16), 6);
                epcArr.Set(DEFAULT_FILTER, 53);
                epcArr.Set((ulong)EncodingSchemes.Sgtin96, 56);
                return new Sgtin96(epcArr.ToHexString(), GS1Format.Epc);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Sgtin96 GetSgtin96FromBinary(string binaryString)
        {
            // Each 4-bit group becomes one hex digit, giving 24 digits, which EpcDecoding treats
            // as a serialized EPC; any failure returns null.
            if (string.IsNullOrEmpty(binaryString) || binaryString.Length != 96)
            {
                return null;
            }
            var epcHex = string.Empty;
            for (int i = 0; i < binaryString.Length; i+=4)
            {
                epcHex += Convert.ToInt32(binaryString.Substring(i, 4), 2).ToString("X");
            }
            try
            {
                return new Sgtin96(epcHex, GS1Format.Epc);
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion
    }
}
