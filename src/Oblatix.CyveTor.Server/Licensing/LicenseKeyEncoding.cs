namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// How the bytes of a license key are written as text.
/// </summary>
internal enum LicenseKeyEncoding
{
    /// <summary>
    /// Hex writes each key byte as two hexadecimal digits.
    /// </summary>
    Hex,
    /// <summary>
    /// Base32 text is shorter than hex for the same bytes.
    /// </summary>
    Base32
}
