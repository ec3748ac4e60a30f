using System.Collections.Generic;
using Peldevik.RfidProgrammer.Services;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    public class CodecTests
    {
        [Fact]
        public void GeneratedEpcDecodesToItsNumber()
        {
            string epc = ChronelecEpcCodec.Generate(42, 0);
            int number;
            Assert.Matches(@"\A[0-9A-F]{24}\z", epc);
            Assert.True(ChronelecEpcCodec.TryDecode(epc, out number));
            Assert.Equal(42, number);
        }

        [Fact]
        public void EveryNumberAndCopyGivesItsOwnEpc()
        {
            var seen = new HashSet<string>();
            foreach (int number in new[] { 1, 2, 255, 256, 16383 })
                for (int copy = 0; copy < 3; copy++)
                    Assert.True(seen.Add(ChronelecEpcCodec.Generate(number, copy)));
        }

        [Fact]
        public void MistypedOrForeignEpcsAreRefused()
        {
            string epc = ChronelecEpcCodec.Generate(1234, 1);
            int number;
            // One digit changed anywhere: in the header, the number, the copy or the check value.
            foreach (int position in new[] { 0, 9, 15, 23 })
            {
                char[] digits = epc.ToCharArray();
                digits[position] = digits[position] == '0' ? '1' : '0';
                Assert.False(ChronelecEpcCodec.TryDecode(new string(digits), out number), position.ToString());
            }
            Assert.False(ChronelecEpcCodec.TryDecode("E28011606000020D4F7C1A2B", out number));
            Assert.False(ChronelecEpcCodec.TryDecode(epc.ToLowerInvariant(), out number));
            Assert.False(ChronelecEpcCodec.TryDecode(epc.Substring(0, 22), out number));
            Assert.False(ChronelecEpcCodec.TryDecode(null, out number));
            Assert.Equal(0, number);
        }

        [Fact]
        public void NumbersOutsideTheRangeAreNotGenerated()
        {
            Assert.Throws<System.ArgumentOutOfRangeException>(() => ChronelecEpcCodec.Generate(0, 0));
            Assert.Throws<System.ArgumentOutOfRangeException>(() => ChronelecEpcCodec.Generate(16384, 0));
        }
    }
}
