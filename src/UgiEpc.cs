using System;
using System.Linq;

namespace PrivoTia
{
    /// <summary>
    /// An EPC held as its raw bytes. Equality and hashing go by content, so instances can serve as
    /// dictionary keys.
    /// </summary>
    public class UgiEpc
    {
        // An SGTIN-96 is 96 bits (12 bytes), and therefore an EPC can be no longer than 12 bytes. If it's longer than 12 bytes, then
        // the special mode that's on in all new firmwares is needed to support it. (Actually, the max theoretical length is 31 bytes,
        // but because the SGTIN-96 requires an 11-byte TID bank, and because the byte at the beginning of the EPC is required to encode
        // the length, and because the Gen2v2 tags seem to need 0x0800 at the very beginning, the largest EPC we can actually encode is 27
        // bytes.)
        public const int MAX_EPC_LENGTH = 27;

        // Only used for a sanity test. Chosen arbitrarily.
        public const int UGI_MIN_EPC_LENGTH = 8;

        private Byte[] _bytes;

        public byte[] Bytes
        {
            // Both accessors copy the array, so callers can never change the stored bytes and the
            // hash code stays stable.
            get { return (byte[])_bytes.Clone(); }
            internal set { _bytes = (byte[])value.Clone(); }
        }

        public static UgiEpc FromBytes(byte[] rawEpc)
        {
            return new UgiEpc { Bytes = rawEpc };
        }

        public static UgiEpc FromString(string s)
        {
            // A null string gives null bytes, and the setter then throws on Clone.
            return new UgiEpc { Bytes = Util.StringToByteArray(s) };
        }

        public override bool Equals(object obj)
        {
            if (obj is UgiEpc)
            {
                UgiEpc u = (UgiEpc)obj;
                // Each access to Bytes clones the array, so one comparison makes two copies.
                return Bytes.SequenceEqual(u.Bytes);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            var hash = 17;
            foreach (var v in Bytes)
            {
                // Unchecked int arithmetic, so overflow wraps instead of throwing. Byte order
                // matters: { 1, 2 } and { 2, 1 } give different hashes.
                hash = hash * 31 + v;
            }
            return hash;
        }

        public override string ToString()
        {
            return Util.ByteArrayToString(Bytes);
        }

        public string ToTagURI()
        {
            // The tag URI is built by the native library, not in managed code.
            return UgiInternal._UtilEpcToTagUri(Bytes, Bytes.Length);
        }
    }
}
