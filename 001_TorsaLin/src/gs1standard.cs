/*
 * Holds the shared GS1 machinery: a bit buffer, the GIAI-96 coder, EPC serialization, SQL entry
 * points and the abstract base the SGTIN and GIAI coders derive from. A coder decodes its input
 * into fields, then Initialize calls the four formation steps to fill Uri, Epc, Barcode and
 * BinaryString. EPC bit fields are mostly read and written through ByteArray, whose bit 0 is the
 * least significant bit of the hex number. The serializer turns a 64-bit SGTIN EPC into the
 * 24-digit form by appending a 40-bit serial taken from a number, the clock or a tag TID.
 */
namespace TorsaLin
{
    using System;
    using System.Linq;

    /// <summary>
    /// Bit i is bit i%8 of array[i/8], and array[0] holds the last two hex digits. Example: "0A01"
    /// gives array {0x01, 0x0A}, and GetValue(8, 4) returns 0xA.
    /// </summary>
    class ByteArray
    {
        /// <summary>
        /// ОТНОСИТЕЛЬНЫ 7...0 битов в следующем порядке 0...7
        /// </summary>

        private byte[] array;

        /// <summary>
        /// Инициализирует пустой массив заданного размера.
        /// </summary>
        /// <param name="count">Количество байт в массиве.</param>
        public ByteArray(int count)
        {
            this.array = new byte[count];
        }

        /// <summary>
        /// Инициализирует массив из шестнадцатиричного представления (строки) введенного числа.
        /// </summary>
        /// <param name="hexCode">Шестнадцатиричная строка числа</param>
        public ByteArray(string hexCode)
        {
            // Walks from the right end two digits at a time, reversing byte order; ToHexString
            // restores it.
            var tmpArray = new System.Collections.Generic.List<byte>();
            for (var i = hexCode.Length - 2; i >= 0; i -= 2)
            {
                var tmp = hexCode.Substring(i, 2);
                tmpArray.Add(byte.Parse(tmp, System.Globalization.NumberStyles.HexNumber));
            }
            this.array = tmpArray.ToArray();
        }

        /// <summary>
        /// Возвращает значение бит от <paramref name="startBit"/> до <paramref name="startBit"/> + <paramref name="length"/> (не включительно)
        /// слева.
        /// </summary>
        /// <param name="startBit">Индекс бита слева</param>
        /// <param name="length">Количество бит</param>
        /// <returns>Значение бит</returns>
        public ulong GetValue(int startBit, int length)
        {
            ulong value = 0;
            // BitArray follows the same numbering, and value collects bits least significant
            // first, so length must stay within 64.
            var tmp = new System.Collections.BitArray(this.array);
            var index = 0;
            for (var i = startBit; i < length + startBit; ++i)
            {
                value += Convert.ToUInt64(tmp.Get(i)) << index++;
            }
            return value;
        }

        public string GetHexValue(int startBit, int length)
        {
            var value = this.GetValue(startBit, length);
            // Pads to ceil(length/4) digits: 47 bits give 12 hex digits.
            return value.ToString("X" + (Math.Ceiling((double)length / 4d)));
        }

        public void Set(ulong value)
        {
            this.Set(value, 0);
        }

        public void Set(ulong value, int shift)
        {
            // Bytes are added, not ORed, so callers place each field on bits still zero; the loop
            // stops once the remaining value is zero and bits past the last byte are dropped.
            // Example: Set(5, 35) adds 5 << 3 = 0x28 to array[4].
            var startByte = shift / 8;
            var startBit = shift % 8;
            value <<= startBit;
            for (var i = startByte; i < this.array.Length; i++)
            {
                this.array[i] += (byte)(value & 0xff);
                value >>= 8;
                if (value == 0)
                {
                    break;
                }
            }
        }

        public string ToHexString()
        {
            var hexString = string.Empty;
            foreach (var item in this.array)
            {
                // Prepending puts the highest byte first, the inverse of the string constructor.
                hexString = item.ToString("X2") + hexString;
            }
            return hexString;
        }

        /// <summary>
        /// Сбрасывает (устанавливает 0) бит с индексом <paramref name="bitIndex"/>.
        /// </summary>
        /// <param name="bitIndex">Индекс бита.</param>
        public void Reset(int bitIndex)
        {
            var byteIndex = bitIndex / 8;
            var bitPos = bitIndex % 8;
            // Same numbering as GetValue: bitIndex 35 clears bit 3 of array[4].
            this.array[byteIndex] &= (byte)~(1 << bitPos);
        }

        /// <summary>
        /// Сбрасывает(устанавливает 0) группу бит.
        /// </summary>
        /// <param name="startBit">Начальный бит в группе.</param>
        /// <param name="length">Длина группы бит.</param>
        public void Reset(int startBit, int length)
        {
            for (var i = 0; i < length; ++i)
            {
                this.Reset(startBit + i);
            }
        }
    }

    /// <summary>
    /// GIAI-96 coder with a 12-byte EPC: asset reference from bit 0, company prefix above it,
    /// 14-bit header from bit 82. The barcode is the prefix followed by the zero-padded asset
    /// reference, 25 digits in all; URI input throws and BinaryString is empty.
    /// </summary>
    public class Giai96 : GS1Standard
    {
        /// <summary>
        /// Lands in bits 85..87, between partition at 82..84 and the scheme byte at 88..95.
        /// </summary>
        private byte filter = 0;
        private string assetReference;

        #region GS1STANDARD

        public override EncodingSchemes EncodingScheme
        {
            get { return EncodingSchemes.Giai96; }
        }

        public override byte Filter
        {
            get { return this.filter; }
        }
        #endregion

        #region CONSTRUCTORS

        public Giai96()
        {
            this.Initialize();
        }

        public Giai96(string code, GS1Format format)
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
            // Initialize comes after decoding because the formation steps read partition, prefix
            // and asset reference.
            this.Initialize();
        }

        public Giai96(string companyPrefix, string assetReference)
        {
            this.InputDataValidation(companyPrefix, "Префикс компании");
            this.InputDataValidation(assetReference, "Инвентарный номер");
            this.filter = 0;
            // Throws unless the prefix has 6 to 12 digits. Example: 7 digits give partition 5, 24
            // prefix bits, 58 reference bits and 18 reference digits.
            this.partition = Partition.ByPrefixLength(companyPrefix.Length, this.EncodingScheme);
            this.companyPrefix = companyPrefix;
            this.assetReference = assetReference;
            this.Initialize();
        }
        #endregion

        #region PUBLIC METHODS

        private void InputDataValidation(string data, string dataName)
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new Exception($"{dataName} не указан.");
            }
            // Only digits pass, as EpcFormation parses both values with Convert.ToUInt64.
            if (!data.All(Char.IsDigit))
            {
                throw new Exception($"{dataName} может содержать только цифры.");
            }
        }
        #endregion

        #region PRIVATE METHODS

        public bool IsValidBarcode(string barcode)
        {
            return barcode.Length == 25 && barcode.All(char.IsDigit);
        }

        protected override Partition PartitionByPrefix(string prefix)
        {
            return Partition.ByPrefixLength(prefix.Length, EncodingSchemes.Giai96);
        }

        protected override Partition PartitionByEpc(string epc)
        {
            // The first four hex digits are bits 80..95; shifting by 2 and masking 3 bits reads
            // the partition at 82..84.
            return Partition.ByPartitionValue((byte)((Convert.ToUInt64(epc.Substring(0, 4), 16) >> 2) & 0b111), this.EncodingScheme);
        }

        #endregion
        #region PROTECTED METHODS

        protected override void UriFormation()
        {
            this.uriShort = this.Filter + "." + this.companyPrefix + "." + this.assetReference;
            this.uri = "giai-96:" + this.UriShort;
        }

        protected override string EpcFormation()
        {
            var epcArr = new ByteArray(12);
            // Fields are stacked from bit 0 without overlap, so ByteArray's adding acts as OR; the
            // header fills the top 14 bits.
            epcArr.Set(Convert.ToUInt64(this.assetReference));
            epcArr.Set(Convert.ToUInt64(this.companyPrefix), this.partition.ReferenceBits);
            epcArr.Set(this.GetHeader(this.partition), this.partition.ReferenceBits + this.partition.CompanyPrefixBits);
            return epcArr.ToHexString();
        }

        protected override string BarcodeFormation()
        {
            // Example: a 7-digit prefix with asset "42" yields the prefix plus "42" padded to 18
            // digits, 25 in all.
            return this.companyPrefix + this.assetReference.PadLeft(partition.ReferenceLength, '0');
        }

        protected override void BarcodeDecoding(string barcode)
        {
            if (!this.IsValidBarcode(barcode))
            {
                throw new InvalidBarcodeException();
            }
            // The prefix comes from CompanyPrefixHandler alone, called with null instead of the
            // barcode; the asset reference is everything after that many digits.
            this.companyPrefix = Giai96.GetCompanyPrefix(null);
            this.partition = this.PartitionByPrefix(this.companyPrefix);
            this.assetReference = barcode.Substring(this.partition.CompanyPrefixLength);
        }

        protected override void EpcDecoding(string epc)
        {
            this.partition = this.PartitionByEpc(epc);
            var epcArray = new ByteArray(epc);
            // D formats restore the leading zeros lost in binary, to the partition's digit counts.
            this.companyPrefix = epcArray.GetValue(this.partition.ReferenceBits, this.partition.CompanyPrefixBits).ToString("D" + this.partition.CompanyPrefixLength.ToString());
            this.assetReference = epcArray.GetValue(0, this.partition.ReferenceBits).ToString("D" + this.partition.ReferenceLength.ToString());
        }

        protected override void UriDecoding(string uri)
        {
            // A URI input therefore ends in NotSupportedException, which CreateGS1Standard passes
            // through unchanged.
            throw new NotSupportedException();
        }

        protected override string BinaryFormation()
        {
            return string.Empty;
        }

        #endregion
    }

    /// <summary>
    /// GIAI budget: prefix and asset reference share 82 bits and 25 digits.
    /// </summary>
    internal class GiaiPartition : Partition
    {
        protected override int TotalBitsLength
        {
            get { return 82; }
        }

        protected override int TotalDigitsLength
        {
            get { return 25; }
        }
    }

    /// <summary>
    /// Builds the 24-digit serialized SGTIN EPC from a 16-digit EPC and a 40-bit serial written as
    /// 10 hex digits. The serial comes from a number, optionally topped by an application ID, the
    /// current Unix time, or fields of a tag TID; TID serials carry mcs at bits 35..37.
    /// </summary>
    public class EpcSerializer
    {
        private const string NOT_SERIALIZABLE_TID = "Чип метки не поддерживает сериализацию по TID.";

        private static string Concat(string epc, string serial)
        {
            // The serial's first byte is ORed into the EPC's last byte, whose low 6 bits the SGTIN
            // EPC leaves zero, and its remaining 8 digits are appended: 14 + 2 + 8 = 24 hex
            // digits.
            serial = serial.PadLeft(10, '0');
            var lastEpcByte = (Convert.ToByte(epc.Substring(14, 2), 16) | Convert.ToByte(serial.Substring(0, 2), 16)).ToString("X2");
            return epc.Substring(0, 14) + lastEpcByte + serial.Substring(2);
        }

        public static string Serialize(string epc, ulong serial)
        {
            // Parsing the EPC throws for an unknown scheme; only SGTIN-96 passes the check below.
            var g = GS1Standard.CreateGS1Standard(epc);
            if (!CheckEpcSerializable(g))
            {
                throw new Exception($"Схема кодировки {g.EncodingScheme} не поддерживает серийный номер.");
            }

            if (serial == 0)
            {
                throw new Exception("Неверный серийный номер");
            }
            // X10 gives 10 hex digits: serial 255 becomes "00000000FF".
            return EpcSerializer.Concat(epc, serial.ToString("X10"));
        }


        public static string Serialize(string epc, byte appID, ulong serial)
        {
            if (serial == 0)
            {
                throw new Exception("Неверный серийный номер");
            }
            // appID lands at bit 30 and up: appID 1 with serial 5 gives 0x40000005.
            serial = ((ulong)appID << 30) + serial;
            return EpcSerializer.Serialize(epc, serial);
        }

        public static string SerializeByUnixTime(string epc)
        {
            var time = new System.Collections.BitArray(BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            // Keeps the low 35 bits of the Unix seconds and sets bit 37, so the serial is never
            // zero and fits in 38 bits.
            for (var i = 35; i < time.Length; ++i)
            {
                time[i] = false;
            }
            time.Set(37, true);
            var serialBytes = new byte[8];
            time.CopyTo(serialBytes, 0);
            var serial = BitConverter.ToUInt64(serialBytes, 0);
            return EpcSerializer.Serialize(epc, serial);
        }

        private static bool CheckEpcSerializable(GS1Standard epc)
        {
            return epc.EncodingScheme == EncodingSchemes.Sgtin96;
        }

        public static string SerializeByTid(string epc, string tid)
        {
            // Read as hex text: chars 2..4 pick the vendor and chars 5..7 the model.
            tid = tid.ToUpper().Trim();
            if (!tid.StartsWith("E2"))
            {
                throw new Exception(EpcSerializer.NOT_SERIALIZABLE_TID);
            }
            var vender = EpcSerializer.GetChipVender(tid);
            var serial = string.Empty;
            switch (vender)
            {
                case ChipVender.Impinj:
                    serial = EpcSerializer.ImpinjSerialize(tid);
                    break;
                case ChipVender.Alien:
                    serial = EpcSerializer.AlienSerialize(tid);
                    break;
                case ChipVender.Nxp:
                    serial = EpcSerializer.NxpSerialize(tid);
                    break;
                default:
                    throw new Exception(EpcSerializer.NOT_SERIALIZABLE_TID);
            }
            // Each vendor builder returns 10 hex digits (5 bytes), the width Concat expects.
            return EpcSerializer.Concat(epc, serial);
        }

        private static ChipVender GetChipVender(string tid)
        {
            // Each vendor matches two three-character codes that differ only in their first
            // character.
            var vender = tid.Substring(2, 3);
            if (vender.Equals("801") || vender.Equals("001"))
            {
                return ChipVender.Impinj;
            }
            if (vender.Equals("803") || vender.Equals("003"))
            {
                return ChipVender.Alien;
            }
            if (vender.Equals("806") || vender.Equals("006"))
            {
                return ChipVender.Nxp;
            }
            return ChipVender.Unknown;
        }

        private static string ImpinjSerialize(string tid)
        {
            // mcs 5 goes to bits 35..37 of the serial; the other two vendor branches use 6 and 7.
            var mcs = 5U;
            var modelNumber = GetTagModelNumber(tid);
            var tidArray = new ByteArray(tid);
            if (modelNumber.Equals("160") || modelNumber.Equals("170") || modelNumber.Equals("171"))
            {
                return EpcSerializer.Monza6(tidArray, mcs);
            }
            if (modelNumber.Equals("130"))
            {
                return EpcSerializer.Monza5(tidArray, mcs);
            }
            if (modelNumber.Equals("100") || modelNumber.Equals("10C") || modelNumber.Equals("105"))
            {
                return EpcSerializer.Monza4(tidArray, mcs);
            }
            if (modelNumber.Equals("140") || modelNumber.Equals("150"))
            {
                return EpcSerializer.MonzaX(tidArray, mcs);
            }
            throw new Exception(EpcSerializer.NOT_SERIALIZABLE_TID);
        }

        private static string MonzaX(ByteArray tid, uint mcs)
        {
            return EpcSerializer.Monza4(tid, mcs);
        }

        /// <summary>
        /// Copies TID bit ranges into serial bits 0..34 with no gaps or overlaps, then mcs at 35;
        /// whether TID bits 11..12 are zero selects one of two layouts.
        /// </summary>
        private static string Monza4(ByteArray tid, uint mcs)
        {
            var epc = new ByteArray(5);
            if (tid.GetValue(11, 2) == 0)
            {
                epc.Set(tid.GetValue(32, 4));
                epc.Set(tid.GetValue(38, 4), 4);
                epc.Set(tid.GetValue(31, 1), 8);
                epc.Set(tid.GetValue(0, 3), 9);
                epc.Set(tid.GetValue(16, 15), 12);
                epc.Set(tid.GetValue(3, 8), 27);
            }
            else
            {
                epc.Set(tid.GetValue(32, 4));
                epc.Set(tid.GetValue(38, 4), 4);
                epc.Set(tid.GetValue(36, 1), 8);
                epc.Set(tid.GetValue(42, 2), 9);
                epc.Set(tid.GetValue(16, 16), 11);
                epc.Set(tid.GetValue(0, 8), 27);
            }
            epc.Set(mcs, 35);
            return epc.ToHexString();
        }

        /// <summary>
        /// Same scheme with wider first fields: 8+1+3+15+8 bits in the first branch and 9+2+16+8 in
        /// the second, both filling bits 0..34.
        /// </summary>
        private static string Monza5(ByteArray tid, uint mcs)
        {
            var epc = new ByteArray(5);
            if (tid.GetValue(11, 2) == 0)
            {
                epc.Set(tid.GetValue(32, 8));
                epc.Set(tid.GetValue(31, 1), 8);
                epc.Set(tid.GetValue(0, 3), 9);
                epc.Set(tid.GetValue(16, 15), 12);
                epc.Set(tid.GetValue(3, 8), 27);
            }
            else
            {
                epc.Set(tid.GetValue(32, 9));
                epc.Set(tid.GetValue(42, 2), 9);
                epc.Set(tid.GetValue(16, 16), 11);
                epc.Set(tid.GetValue(0, 8), 27);
            }
            epc.Set(mcs, 35);
            return epc.ToHexString();
        }

        /// <summary>
        /// Single layout: 11 + 16 + 8 = 35 TID bits into serial bits 0..34.
        /// </summary>
        private static string Monza6(ByteArray tid, uint mcs)
        {
            var epc = new ByteArray(5);
            epc.Set(tid.GetValue(32, 11));
            epc.Set(tid.GetValue(16, 16), 11);
            epc.Set(tid.GetValue(0, 8), 27);
            epc.Set(mcs, 35);
            return epc.ToHexString();
        }

        private static string AlienSerialize(string tid)
        {
            var mcs = 6U;
            var modelNumber = GetTagModelNumber(tid);
            // Only models 414 and 412 are accepted; any other model throws.
            if (!modelNumber.Equals("414") && !modelNumber.Equals("412"))
            {
                throw new Exception(EpcSerializer.NOT_SERIALIZABLE_TID);
            }
            return EpcSerializer.CommonSerialize(tid, mcs);
        }

        private static string NxpSerialize(string tid)
        {
            var mcs = 7U;
            var modelNumber = GetTagModelNumber(tid);
            if (modelNumber.Equals("80A") || modelNumber.Equals("80B") || modelNumber.Equals("810") || modelNumber.Equals("D12") || modelNumber.Equals("D92"))
            {
                return EpcSerializer.CommonSerialize(tid, mcs);
            }
            if (modelNumber.Equals("806") || modelNumber.Equals("906") || modelNumber.Equals("A06")
                || modelNumber.Equals("B06") || modelNumber.Equals("C06") || modelNumber.Equals("D06")
                || modelNumber.Equals("E06") || modelNumber.Equals("F06")
                || modelNumber.Equals("807") || modelNumber.Equals("907") || modelNumber.Equals("A07")
                || modelNumber.Equals("B07") || modelNumber.Equals("C07") || modelNumber.Equals("D07")
                || modelNumber.Equals("E07") || modelNumber.Equals("F07"))
            {
                var epc = new ByteArray(5);
                // TID hex chars 8..15 give serial bits 0..31.
                var upper = ulong.Parse(tid.Substring(8, 8), System.Globalization.NumberStyles.HexNumber);
                epc.Set(upper);
                // Example: char 5 of '7' gives (7 << 1) & 15 = 14, setting bits 33..35; the reset
                // below clears bit 35, leaving the digit's two low bits at 33..34.
                var lower = (Convert.ToUInt32(tid.Substring(5, 1), 16) << 1) & 0b1111;
                epc.Set(lower, 32);
                epc.Reset(35, 5);
                epc.Set(mcs, 35);
                return epc.ToHexString();
            }
            throw new Exception(EpcSerializer.NOT_SERIALIZABLE_TID);
        }

        private static string CommonSerialize(string tid, uint mcs)
        {
            var epc = new ByteArray(5);
            // TID hex chars 15..23 (36 bits) go to bits 0..35; clearing 35..39 keeps 35 bits and
            // frees room for mcs. Needs a TID of at least 24 hex digits.
            var value = ulong.Parse(tid.Substring(15, 9), System.Globalization.NumberStyles.HexNumber);
            epc.Set(value);
            epc.Reset(35, 5);
            epc.Set(mcs, 35);
            return epc.ToHexString();
        }

        private static string GetTagModelNumber(string tid)
        {
            return tid.Substring(5, 3);
        }
    }

    public enum EpcSerializationMethods
    {
        [System.ComponentModel.Description("По серийному номеру TID")]
        TID,
        [System.ComponentModel.Description("По времени")]
        UnixTime
    }

    enum ChipVender
    {
        Unknown,
        Impinj,
        Alien,
        Nxp
    }

    /// <summary>
    /// SQL entry points wrapping the coders; the two barcode functions point the static
    /// CompanyPrefixHandler at the caller's prefix before parsing.
    /// </summary>
    public class SqlFunctions
    {
        private static readonly object companyPrefixLock = new object();

        [Microsoft.SqlServer.Server.SqlFunction]
        public static string GetHexGtin(string barcode, string companyPrefix)
        {
            // The prefix handler is process-wide static state; each SQL call sets it and uses it
            // under one lock, so concurrent calls keep their own prefixes.
            lock (companyPrefixLock)
            {
                GS1Standard.CompanyPrefixHandler = i => companyPrefix;
                return (GS1Standard.CreateGS1Standard(barcode, EncodingSchemes.Sgtin96) as Sgtin96).GtinHex;
            }
        }

        [Microsoft.SqlServer.Server.SqlFunction]
        public static string GetEpcFromBarcode(string barcode, string companyPrefix, string scheme)
        {
            lock (companyPrefixLock)
            {
                GS1Standard.CompanyPrefixHandler = i => companyPrefix;
                // Enum.Parse accepts a member name or its number, so "Sgtin96" and "48" both
                // select SGTIN-96.
                var encodingScheme = (EncodingSchemes)(Enum.Parse(typeof(EncodingSchemes), scheme));
                return GS1Standard.CreateGS1Standard(barcode, encodingScheme).Epc;
            }
        }

        [Microsoft.SqlServer.Server.SqlFunction]
        public static string SerializeEpc(string epc, int appID, int serial)
        {
            // The byte cast keeps only the low 8 bits of appID, so 257 becomes 1.
            return EpcSerializer.Serialize(epc, (byte)appID, (ulong)serial);
        }

        [Microsoft.SqlServer.Server.SqlProcedure]
        public static void GenerateGiaiEpcAndBarcode(string companyPrefix, string assetReference, out string epc, out string barcode)
        {
            // Outputs the 24-digit GIAI EPC and the 25-digit barcode.
            var g = new Giai96(companyPrefix, assetReference);
            epc = g.Epc;
            barcode = g.Barcode;
        }

        [Microsoft.SqlServer.Server.SqlFunction]
        public static string GetUri(string epc)
        {
            try
            {
                GS1Standard g = null;
                // 12 characters are taken as a hex GTIN and 24 as a full EPC; any other length,
                // such as a 16-digit EPC, comes back unchanged. A null from GetSgtin96ByHexGtin
                // fails on UriShort, and the catch also returns the input.
                if (epc.Length == 12)
                {
                    g = Sgtin96.GetSgtin96ByHexGtin(epc);
                }
                else if (epc.Length == 24)
                {
                    g = GS1Standard.CreateGS1Standard(epc);
                }
                else
                {
                    return epc;
                }
                return g.UriShort;
            }
            catch (Exception)
            {
                return epc;
            }
        }

        [Microsoft.SqlServer.Server.SqlFunction]
        public static string SerializeByHexGtin(string hexGtin, int appID, int serial)
        {
            try
            {
                // Rebuilds the SGTIN with filter 1 from the hex GTIN, then adds appID and serial.
                return EpcSerializer.Serialize(Sgtin96.GetSgtin96ByHexGtin(hexGtin).Epc, (byte)appID, (ulong)serial);
            }
            catch (Exception)
            {
                // A GTIN that can't be serialized gives NULL, not itself.
                return null;
            }
        }

        [Microsoft.SqlServer.Server.SqlFunction]
        public static bool CheckBarcodeDigit(string barcode)
        {
            return GS1Standard.CheckBarcodeDigit(barcode);
        }
    }

    /// <summary>
    /// Base for GS1 coders: subclasses decode into the protected fields, and Initialize fills the
    /// cached strings the read-only properties return.
    /// </summary>
    public abstract class GS1Standard
    {
        protected string epc;
        protected string barcode;
        protected string uri;
        protected string uriShort;
        protected string binaryString;
        protected Partition partition;
        protected string companyPrefix;

        public abstract EncodingSchemes EncodingScheme { get; }
        public abstract byte Filter { get; }



        protected ulong GetHeader(Partition partition)
        {
            // Scheme byte, 3-bit filter and 3-bit partition, 14 bits in all. Example: SGTIN-96
            // (48), filter 1, partition 5 gives 3072 + 8 + 5 = 3085 (0xC0D); written at bit 50,
            // its top byte reads back as 0x30 = 48.
            return ((ulong)this.EncodingScheme << 6) + ((ulong)this.Filter << 3) + partition.PartitionValue;
        }

        protected abstract void EpcDecoding(string epc);

        protected abstract void BarcodeDecoding(string barcode);

        protected abstract void UriDecoding(string uri);

        protected abstract Partition PartitionByPrefix(string barcode);

        protected abstract Partition PartitionByEpc(string epc);

        protected abstract string EpcFormation();

        protected abstract string BarcodeFormation();

        protected abstract void UriFormation();

        protected abstract string BinaryFormation();

        #region STATIC

        /// <summary>
        /// Shared by the whole process; GetCompanyPrefix throws while it is null.
        /// </summary>
        public static CompanyPrefixHandler CompanyPrefixHandler { get; set; }

        public string Barcode
        {
            get
            {
                return this.barcode;
            }
        }

        public string Epc
        {
            get
            {
                return this.epc;
            }
        }

        public string Uri
        {
            get
            {
                return this.uri;
            }
        }

        public string UriShort
        {
            get
            {
                return this.uriShort;
            }
        }

        public string BinaryString
        {
            get
            {
                return this.binaryString;
            }
        }

        protected void Initialize()
        {
            // BinaryFormation runs last because it reads Epc, which EpcFormation sets.
            this.UriFormation();
            this.epc = this.EpcFormation();
            this.barcode = this.BarcodeFormation();
            this.binaryString = this.BinaryFormation();
        }

        public static GS1Standard CreateGS1Standard(string gtin, EncodingSchemes encodingScheme)
        {
            try
            {
                var format = GS1Format.Barcode;
                // Any dot switches to URI parsing; everything else is treated as a barcode.
                if (gtin.Contains("."))
                {
                    format = GS1Format.Uri;
                }
                switch (encodingScheme)
                {
                    case EncodingSchemes.Sgtin96:
                        return new Sgtin96(gtin, format);
                    case EncodingSchemes.Giai96:
                        return new Giai96(gtin, format);
                    default:
                        throw new Exception($"{encodingScheme} схема кодировки не поддерживается.");
                }
            }
            catch (InvalidBarcodeException)
            {
                // Invalid barcodes and invalid URIs both leave as InvalidBarcodeException naming
                // the input; other exceptions pass through unchanged.
                throw new InvalidBarcodeException($"{encodingScheme} ошибка преобразования.\nШтрих-код \"{gtin}\" не соответствует стандарту GS1.");
            }
            catch (InvalidUriException)
            {
                throw new InvalidBarcodeException($"{encodingScheme} ошибка преобразования.\nURI \"{gtin}\" не соответствует стандарту GS1.");
            }
        }

        public static GS1Standard CreateGS1Standard(string epc)
        {
            try
            {
                EncodingSchemes encodingScheme = GS1Standard.GetEncodingScheme(epc);
                switch (encodingScheme)
                {
                    case EncodingSchemes.Sgtin96:
                        return new Sgtin96(epc, GS1Format.Epc);
                    case EncodingSchemes.Giai96:
                        return new Giai96(epc, GS1Format.Epc);
                    default:
                        throw new Exception("Неправильная схема кодировки EPC кода.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including an unknown scheme, becomes a plain Exception carrying
                // only the original message.
                throw new Exception($"Стандарт GS1 не поддерживает EPC код \"{epc}\".\n{ex.Message}");
            }
        }

        public static EncodingSchemes GetEncodingScheme(string epc)
        {
            // The first two hex digits are the top byte, which both layouts fill with the scheme:
            // "30…" is SGTIN-96 (48) and "34…" is GIAI-96 (52). Other bytes become undefined enum
            // values and reach the default branch in CreateGS1Standard.
            return (EncodingSchemes)byte.Parse(epc.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
        }

        protected static string GetCompanyPrefix(string barcode)
        {
            if (CompanyPrefixHandler == null)
            {
                throw new Exception("Не назначен метод определения префиксов компании по штрих-коду.");
            }
            return CompanyPrefixHandler(barcode);
        }

        protected static bool IsValidGTINBarcode(string barcode)
        {
            // Checks length only; digits are not checked here.
            return barcode.Length == 8 || barcode.Length == 12 || barcode.Length == 13 || barcode.Length == 14;
        }

        public static bool CheckBarcodeDigit(string barcode)
        {
            if (!IsValidGTINBarcode(barcode))
            {
                throw new InvalidBarcodeException($"Штрих - код \"{barcode}\" не соответствует стандарту GS1.");
            }
            // Compares the last character with the digit computed from all the others.
            var checkDigit = barcode.Last().ToString();
            var calculatedCheckDigit = GS1Standard.CheckDigitCalculate(barcode.Substring(0, barcode.Length - 1));
            return checkDigit == calculatedCheckDigit;
        }

        public static string CheckDigitCalculate(string barcode)
        {
            int sum = 0;
            for (int i = 0; i < barcode.Length; ++i)
            {
                // Weights go 3,1,3,… from the rightmost digit. Example: "629104150021" sums to 57,
                // giving check digit 3.
                if (i % 2 == 0)
                {
                    sum += Convert.ToInt32(barcode.Substring(barcode.Length - i - 1, 1)) * 3;
                }
                else
                {
                    sum += Convert.ToInt32(barcode.Substring(barcode.Length - i - 1, 1));
                }
            }
            // When 10 - sum%10 is 10, the last character yields 0.
            var r = (10 - sum % 10).ToString();
            return r.Substring(r.Length - 1, 1);
        }
        #endregion
    }
}
