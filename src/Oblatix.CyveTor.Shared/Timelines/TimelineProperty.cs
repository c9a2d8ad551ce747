using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// A named value a tracker keeps with its timeline, with the hash of the value so that clients can tell whether
/// they already have it.
/// </summary>
public record TimelineProperty(string Name, string? Value, string ValueHash)
{
    public static TimelineProperty Create(string name, string? value) => new(name, value, ComputeHash(value));

    public static string ComputeHash(string? value) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? "")));
}
