/*
 * Maps a GS1 partition value, 0 to 6, to how many digits and bits the company prefix and the
 * remaining reference take. The two tables are indexed by that value, and each subclass supplies
 * the total digits and bits that prefix and reference share. ByPrefixLength and ByPartitionValue
 * choose the subclass from the encoding scheme and set PartitionValue; GetPartition returns null
 * for a scheme it does not handle.
 */
namespace TorsaLin
{
    using System;

    class SgtinPartition : Partition
    {
        protected override int TotalBitsLength
        {
            get { return 44; }
        }

        protected override int TotalDigitsLength
        {
            get { return 13; }
        }
    }

    public abstract class Partition
    {
        /// <summary>
        /// Indexed by partition value: value 5 means a 7-digit prefix stored in 24 bits.
        /// </summary>
        private static int[] prefixDigits = new int[] { 12, 11, 10, 9, 8, 7, 6 };
        private static int[] prefixBits = new int[] { 40, 37, 34, 30, 27, 24, 20 };

        protected abstract int TotalBitsLength { get; }
        protected abstract int TotalDigitsLength { get; }

        public int CompanyPrefixLength
        {
            get { return Partition.prefixDigits[this.PartitionValue]; }
        }

        public int CompanyPrefixBits
        {
            get { return Partition.prefixBits[this.PartitionValue]; }
        }

        public int ReferenceLength
        {
            // Example for SGTIN with partition 5: 13 − 7 = 6 reference digits and 44 − 24 = 20
            // reference bits; for SGTIN those 6 digits include the leading indicator.
            get { return this.TotalDigitsLength - this.CompanyPrefixLength; }
        }

        public int ReferenceBits
        {
            get { return this.TotalBitsLength - this.CompanyPrefixBits; }
        }

        public byte PartitionValue { get; set; }

        public static Partition ByPrefixLength(int companyPrefixLength, EncodingSchemes scheme)
        {
            // A length not in the table gives -1 from IndexOf and throws.
            var partitionValue = Array.IndexOf(Partition.prefixDigits, companyPrefixLength);
            if (partitionValue < 0 || partitionValue > 7)
            {
                throw new Exception("Неправильная длина префикса компании.");
            }
            var partition = Partition.GetPartition(scheme);
            partition.PartitionValue = (byte)partitionValue;
            return partition;
        }

        public static Partition ByPartitionValue(byte partitionValue, EncodingSchemes scheme)
        {
            if (partitionValue < 0 || partitionValue > 6)
            {
                throw new Exception("Неправильное значение разделителя.");
            }
            var partition = Partition.GetPartition(scheme);
            partition.PartitionValue = partitionValue;
            return partition;
        }

        private static Partition GetPartition(EncodingSchemes scheme)
        {
            if (scheme == EncodingSchemes.Sgtin96)
            {
                return new SgtinPartition();
            }
            if (scheme == EncodingSchemes.Giai96)
            {
                return new GiaiPartition();
            }
            return null;
        }
    }
}
