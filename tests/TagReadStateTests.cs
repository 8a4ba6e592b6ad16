/*
 * Checks how a tag read state renders its read history and how a tag's ToString joins EPC, read
 * counts, history and memory banks.
 */
using System;
using PrivoTia;
using Xunit;

namespace PrivoTia.Tests
{
    public class TagReadStateTests
    {
        [Fact]
        public void ReadHistoryStringShowsTheHistoryOnlyWhileVisible()
        {
            int[] history = { 0, 3, 12 };
            // History {0, 3, 12} renders as ".3*": 0 as '.', 3 as '3' and 12 as '*'.
            Assert.Equal(".3*", new UgiTagReadState(null, true, 15, DateTime.Now, 0, 0, history).ReadHistoryString);
            // A tag that is not visible shows "Not visible" even with a history present.
            Assert.Equal("Not visible", new UgiTagReadState(null, false, 15, DateTime.Now, 0, 0, history).ReadHistoryString);
            Assert.Equal("No read history", new UgiTagReadState(null, true, 0, DateTime.Now, 0, 0, null).ReadHistoryString);
        }

        [Fact]
        public void TagToStringHoldsTheEpcReadStateAndBanks()
        {
            UgiTag tag = new UgiTag(UgiEpc.FromString("3008"), new byte[] { 0x0A, 0x0B }, null, null, DateTime.Now);
            DateTime before = DateTime.Now;
            // After Update the tag carries two reads, history {1, 0}, a reserved bank of 01 and a
            // timestamp taken within the test.
            tag.Update(new byte[] { 0x0A, 0x0B }, null, new byte[] { 1 }, true, 2, DateTime.Now, -40, -41, new[] { 1, 0 });
            Assert.InRange(tag.ReadState.Timestamp, before, DateTime.Now);

            string s = tag.ToString();
            Assert.StartsWith("3008, FirstRead=", s);
            Assert.Contains("TotalReads=2", s);
            Assert.Contains("ReadHistory=1.", s);
            // TID and reserved banks come last, in uppercase hex.
            Assert.EndsWith(", tid=0A0B, reserved=01", s);
        }
    }
}
