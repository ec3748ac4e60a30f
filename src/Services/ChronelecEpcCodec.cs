using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Peldevik.RfidProgrammer.Services
{
    /// <summary>
    /// The built-in CHRONELEC EPC codec. An EPC is 96 bits written as 24 upper-case hex digits:
    /// a fixed 32-bit header that marks the scheme, the timing number (16 bits, 1–16383), the copy
    /// (16 bits) and a 32-bit FNV-1a check over the 64 bits before it. TryDecode accepts exactly
    /// what Generate produces, so a mistyped or foreign EPC is refused.
    /// </summary>
    internal static class ChronelecEpcCodec
    {
        public const int MinNumber = 1;
        public const int MaxNumber = 16383;
        private const uint Header = 0xC04E1EC0;

        public static string Generate(int number, int copy)
        {
            if (number < MinNumber || number > MaxNumber) throw new ArgumentOutOfRangeException("number");
            if (copy < 0 || copy > ushort.MaxValue) throw new ArgumentOutOfRangeException("copy");
            var body = new StringBuilder();
            body.Append(Header.ToString("X8", CultureInfo.InvariantCulture));
            body.Append(number.ToString("X4", CultureInfo.InvariantCulture));
            body.Append(copy.ToString("X4", CultureInfo.InvariantCulture));
            return body + Check(body.ToString()).ToString("X8", CultureInfo.InvariantCulture);
        }

        public static bool TryDecode(string epc, out int number)
        {
            number = 0;
            if (epc == null || !Regex.IsMatch(epc, @"\A[0-9A-F]{24}\z")) return false;
            if (uint.Parse(epc.Substring(0, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture) != Header) return false;
            int decoded = int.Parse(epc.Substring(8, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (decoded < MinNumber || decoded > MaxNumber) return false;
            if (uint.Parse(epc.Substring(16, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture) != Check(epc.Substring(0, 16))) return false;
            number = decoded;
            return true;
        }

        private static uint Check(string hex)
        {
            uint hash = 2166136261;
            for (int i = 0; i < hex.Length; i += 2)
            {
                hash ^= byte.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                hash *= 16777619;
            }
            return hash;
        }
    }
}
