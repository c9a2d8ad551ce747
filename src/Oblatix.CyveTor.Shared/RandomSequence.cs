using System.Globalization;
using System.Security.Cryptography;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// A concurrency token: starts at a random value and steps by one on each change, so that a stale copy of a
/// document can be told from the stored one.
/// </summary>
public sealed record RandomSequence(ulong Value)
{
    public static RandomSequence CreateNew() => new(BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)));

    public static RandomSequence Parse(string value) => new(ulong.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture));

    public RandomSequence Next() => new(unchecked(Value + 1));

    public string Format() => Value.ToString("x16", CultureInfo.InvariantCulture);
}
