/*
 * Builds and reads the clear-text layout of a key, in this order: Seed bytes of serial number, a
 * four-byte check, a little-endian int rule extension, and then the UTF-8 company name. Decode
 * undoes CreateLicenseKey. It gives null when decryption fails, the text is too short, the padding
 * bits of the serial number are not zero, or the check does not match. The DecodeLicenseKey
 * overloads wrap Decode and add the status message, the message box and the warning log.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Licensing;

// A key is, DES-encrypted: the serial number (its length in four bits, then five bits a character), a check of the
// product name and serial number, the rule extension and the company name.
internal partial class LicenseKeyLicenseProvider
{
    /// <summary>
    /// Only the first four bytes of the MD5 hash are kept in the key.
    /// </summary>
    private const int CheckLength = 4;

    private static byte[] EncodeSerialNumber(string name, int seed)
    {
        var digits = SerialNumberEncoding.ToDigits(name);
        // For the default seed of 7 there are 56 bits. Four hold the length, so at most ten
        // characters fit: a ten-character name uses 50 bits and leaves 2 free low bits. The limits
        // of 8 bytes and 15 digits come from the 64-bit ulong and the 4-bit length field.
        var freeBits = seed * 8 - 4 - digits.Length * 5;
        if (seed > 8 || digits.Length > 15 || freeBits < 0)
        {
            throw new ArgumentException($"The serial number '{name}' does not fit in {seed} bytes.", nameof(name));
        }

        // Starting the fold with the length puts the length in the top 4 bits once the value is
        // shifted left by freeBits. For example, ten digits give 4 + 50 = 54 bits, and a shift of
        // 2 makes 56.
        var value = digits.Aggregate((ulong)digits.Length, (current, digit) => current << 5 | digit) << freeBits;
        var bytes = new byte[seed];
        // Writes the value big-endian: the last byte gets the least significant eight bits.
        for (var i = seed - 1; i >= 0; i--, value >>= 8)
        {
            bytes[i] = (byte)value;
        }

        return bytes;
    }

    private static string DecodeSerialNumber(byte[] bytes)
    {
        var value = bytes.Aggregate(0UL, (current, b) => current << 8 | b);
        // Reads the length from the top 4 bits, as EncodeSerialNumber put it there.
        var length = (int)(value >> (bytes.Length * 8 - 4));
        var freeBits = bytes.Length * 8 - 4 - length * 5;
        // Rejects a length too long for the bytes, and any nonzero free bit, since
        // EncodeSerialNumber always leaves those bits zero. When freeBits is 0 the mask is 0 and
        // nothing is tested.
        if (freeBits < 0 || (value & ((1UL << freeBits) - 1)) != 0)
        {
            return null;
        }

        // Digit i sits at bit offset freeBits + (length - 1 - i) * 5, so the first digit is read
        // from the highest bits.
        return SerialNumberEncoding.FromDigits(Enumerable.Range(0, length).Select(i => (byte)(value >> (freeBits + (length - 1 - i) * 5) & 31)));
    }

    /// <summary>
    /// Hashes the product name followed by the serial bytes. A key made for one product therefore
    /// fails the check for another.
    /// </summary>
    private static byte[] ComputeCheck(string productName, byte[] serialNumber) =>
        MD5.HashData(Encoding.UTF8.GetBytes(productName).Concat(serialNumber).ToArray())[..CheckLength];

    private string CreateLicenseKey(LicenseKeyOptions options, byte[] serialNumber, byte[] companyName, int ruleExtension)
    {
        var rule = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(rule, ruleExtension);
        // The order here must match the offsets Decode reads from.
        return Encrypt([.. serialNumber, .. ComputeCheck(options.ProductName, serialNumber), .. rule, .. companyName], options.KeyEncoding);
    }

    /// <summary>
    /// Decodes the key for the product of <see cref="RuleExtension"/>; sets the message to the company the key was
    /// issued to, or to the invalid-license text, which is also shown where asked for at design time.
    /// </summary>
    private ProductLicense DecodeLicenseKey(string licenseKey, LicenseUsageMode usageMode, bool showErrors, ref string message)
    {
        // A blank key gives null without decrypting. Without _ruleExtension, the default options
        // are used: the default product, seed 7 and Base32.
        var license = string.IsNullOrWhiteSpace(licenseKey) ? null : Decode(licenseKey.Trim(), _ruleExtension ?? new LicenseKeyOptions());
        message = license?.CompanyName ?? LicenseProviderStatus.InvalidLicence;
        if (license == null && showErrors && usageMode == LicenseUsageMode.Designtime)
        {
            ShowMessageBoxAboutIncorrectLicence(LicenseProviderStatus.InvalidLicenceCaption, message);
        }

        return license;
    }

    /// <summary>
    /// This overload never shows a message box, because showErrors is false. It logs only when a
    /// key was given, so an absent key stays silent.
    /// </summary>
    private ProductLicense DecodeLicenseKey(string licenseKey, LicenseContext context, Type type)
    {
        string message = null;
        var license = DecodeLicenseKey(licenseKey, context.UsageMode, false, ref message);
        if (license == null && licenseKey != null)
        {
            _logger.LogWarning("The license key for {Type} is not valid", type.FullName);
        }

        return license;
    }

    private ProductLicense Decode(string licenseKey, LicenseKeyOptions options)
    {
        byte[] clearText;
        try
        {
            clearText = Decrypt(licenseKey, options.KeyEncoding);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }

        // With seed 7 the header is 7 + 4 + 4 = 15 bytes, and whatever follows it is the company
        // name.
        var headerLength = options.Seed + CheckLength + sizeof(int);
        if (clearText.Length < headerLength)
        {
            return null;
        }

        var serialNumber = clearText[..options.Seed];
        var decodedKey = DecodeSerialNumber(serialNumber);
        if (decodedKey == null || !clearText.AsSpan(options.Seed, CheckLength).SequenceEqual(ComputeCheck(options.ProductName, serialNumber)))
        {
            return null;
        }

        return new ProductLicense(
            licenseKey,
            decodedKey,
            Encoding.UTF8.GetString(clearText, headerLength, clearText.Length - headerLength),
            BinaryPrimitives.ReadInt32LittleEndian(clearText.AsSpan(options.Seed + CheckLength)));
    }
}
