/*
 * Checks UgiEpc's hex parsing and uppercase output, and its equality and hashing by byte content.
 * Equal EPCs therefore share one dictionary key. It also checks that bytes are copied in and out,
 * the raw tag URI, and the exceptions for bad strings.
 */
using System;
using System.Collections.Generic;
using PrivoTia;
using Xunit;

namespace PrivoTia.Tests
{
    public class UgiEpcTests
    {
        [Fact]
        public void FromStringAndToStringRoundTrip()
        {
            UgiEpc epc = UgiEpc.FromString("e2801160600002054cc2096f");
            // Lowercase input is accepted, and the output is always uppercase.
            Assert.Equal("E2801160600002054CC2096F", epc.ToString());
            Assert.Equal(new byte[] { 0xE2, 0x80, 0x11, 0x60, 0x60, 0x00, 0x02, 0x05, 0x4C, 0xC2, 0x09, 0x6F }, epc.Bytes);
        }

        [Fact]
        public void EqualityAndHashGoByContent()
        {
            byte[] bytes = { 0x30, 0x08, 0x33, 0xB2, 0xDD, 0xD9, 0x01, 0x40, 0x00, 0x00, 0x00, 0x01 };
            UgiEpc a = UgiEpc.FromBytes(bytes);
            UgiEpc b = UgiEpc.FromBytes(bytes);
            Assert.Equal(a, b);
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.NotEqual(a, UgiEpc.FromString("300833B2DDD9014000000002"));
            // An EPC never equals a string, even one spelling the same hex.
            Assert.False(a.Equals("300833B2DDD9014000000001"));

            Dictionary<UgiEpc, int> byEpc = new Dictionary<UgiEpc, int>();
            byEpc[a] = 1;
            // b is equal to a, so this overwrites a's entry instead of adding a second key.
            byEpc[b] = 2;
            Assert.Single(byEpc);
            Assert.Equal(2, byEpc[UgiEpc.FromString("300833B2DDD9014000000001")]);
        }

        [Fact]
        public void BytesHandsOutCopies()
        {
            byte[] source = { 1, 2, 3, 4 };
            UgiEpc epc = UgiEpc.FromBytes(source);
            // Changing the source array after FromBytes and changing the returned Bytes both leave
            // the EPC unchanged, so copies are made on the way in and on the way out.
            source[0] = 9;
            epc.Bytes[1] = 9;
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, epc.Bytes);
        }

        [Fact]
        public void ToTagURIIsTheRawTagUri()
        {
            // 12 bytes make 96 bits, giving "96", then "x" and the EPC in uppercase hex.
            Assert.Equal("urn:epc:raw:96.x300833B2DDD9014000000001", UgiEpc.FromString("300833b2ddd9014000000001").ToTagURI());
        }

        [Fact]
        public void OddLengthOrNonHexStringThrows()
        {
            // An odd length such as "ABC" throws an ArgumentException or a subclass; even-length
            // text that is not hex, such as "ZZ00", throws FormatException.
            Assert.ThrowsAny<ArgumentException>(() => UgiEpc.FromString("ABC"));
            Assert.Throws<FormatException>(() => UgiEpc.FromString("ZZ00"));
        }
    }
}
