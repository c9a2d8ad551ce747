/*
 * Converts text in the 32-character alphabet to digit values and back, and bytes to such text and
 * back, at five bits a character. ToDigits upper-cases first, so lower-case keys are accepted. Any
 * other character throws FormatException.
 */
using System.Text;

namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Base 32 with the digits "23456789ABCDEFGHJKLMNPQRSTUVWXYZ" (no 0, 1, I or O), used for serial numbers and keys.
/// </summary>
internal static class SerialNumberEncoding
{
    public const string Digits = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static byte[] ToDigits(string text) => text.ToUpperInvariant().Select(ToDigit).ToArray();

    public static string FromDigits(IEnumerable<byte> digits) => string.Concat(digits.Select(d => Digits[d]));

    /// <summary>
    /// Five bits a character, the last character filled up with zero bits.
    /// </summary>
    public static string Encode(byte[] bytes)
    {
        var text = new StringBuilder();
        // buffer holds the bits not yet written out; after each byte fewer than five remain.
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                text.Append(Digits[(buffer >> bits) & 31]);
            }

            // Drops the bits already written so that only the leftover bits stay in buffer.
            buffer &= (1 << bits) - 1;
        }

        // Seven bytes are 56 bits: eleven full characters use 55 of them, and the last bit is
        // padded with four zero bits into a twelfth character.
        if (bits > 0)
        {
            text.Append(Digits[(buffer << (5 - bits)) & 31]);
        }

        return text.ToString();
    }

    public static byte[] Decode(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var digit in ToDigits(text))
        {
            buffer = (buffer << 5) | digit;
            bits += 5;
            // Bits left over at the end, fewer than eight, are dropped. Twelve characters make 60
            // bits, which give seven bytes, and the four padding bits from Encode are ignored.
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }

        return bytes.ToArray();
    }

    private static byte ToDigit(char c)
    {
        var digit = Digits.IndexOf(c);
        return digit < 0 ? throw new FormatException($"'{c}' is not a serial number character.") : (byte)digit;
    }
}
