/*
 * Maps text written in the A–Z, 2–7 alphabet to byte values; a table built once gives each
 * character's position, and the public decoder walks the input through the per-character lookup.
 */
using System.Net.NetworkInformation;

namespace Oblatix.CyveTor.Server.Controllers.Providers;

internal static class ClientProvider
{
    /// <summary>
    /// Each alphabet character is keyed to its position, so 'A' is 0, 'Z' is 25, '2' is 26 and '7'
    /// is 31.
    /// </summary>
    private static readonly Dictionary<char, byte> charDictionary
        = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"
            .Select((c, i) => new { Char = c, Value = (byte)i })
            .ToDictionary(k => k.Char, k => k.Value);

    public static byte[] Base32Decode(string input)
    {
        if (input == null) return null;

        byte[] result = new byte[input.Length];

        for (int i = 0; i < result.Length; i += 2)
        {
            result[i] = Base32Decode(input[i]);
        }

        return result;
    }

    private static byte Base32Decode(char c)
    {
        // Lower-case letters are upper-cased first, so 'b' gives 1; any character outside the
        // alphabet throws ArgumentException.
        if (!charDictionary.TryGetValue(char.ToUpper(c), out var b)) throw new ArgumentException($"Invalid character '{c}'.", nameof(c));
        return b;
    }
}
