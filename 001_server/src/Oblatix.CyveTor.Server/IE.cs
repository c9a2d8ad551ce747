using System.Security.Cryptography;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Masks and unmasks strings.
/// </summary>
public interface IE
{
    /// <summary>
    /// Mask a string.
    /// </summary>
    /// <param name="value">String to mask.</param>
    string E(string value);

    /// <summary>
    /// Unmask a string.
    /// </summary>
    /// <param name="value">String to unmask.</param>
    string D(string value);

    /// <summary>
    /// Unmask a string. Output string can be null.
    /// </summary>
    /// <param name="value">String to unmask.</param>
    string? DOrNull(string value);
}
