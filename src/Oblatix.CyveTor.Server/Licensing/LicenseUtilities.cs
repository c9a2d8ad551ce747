using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Helpers of the license key provider: key text encodings, DES buffer sizes, the license file folder and the
/// identifier a key is issued for.
/// </summary>
internal static class LicenseUtilities
{
    public static bool IsDebugging => Debugger.IsAttached;

    /// <summary>
    /// The size rounded up to whole DES blocks of eight bytes.
    /// </summary>
    public static int GetBufferSize(int size) => (size + 7) / 8 * 8;

    public static string GetString(byte[] bytes, LicenseKeyEncoding encoding) =>
        encoding == LicenseKeyEncoding.Hex ? Convert.ToHexString(bytes) : SerialNumberEncoding.Encode(bytes);

    /// <summary>
    /// The bytes of a key as typed: dashes and white space that group its characters are left out.
    /// </summary>
    public static byte[] GetBytes(string text, LicenseKeyEncoding encoding)
    {
        var compact = string.Concat(text.Where(c => c != '-' && !char.IsWhiteSpace(c)));
        return encoding == LicenseKeyEncoding.Hex ? Convert.FromHexString(compact) : SerialNumberEncoding.Decode(compact);
    }

    public static string Encode(LicenseKeyEncoding encoding, byte[] bytes) => GetString(bytes, encoding);

    public static void DeleteLicenseFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static string GetLicenseKeyFolderPath(LicenseContext context, Type licensedType) =>
        Path.Combine(Paths.ApplicationSettingsDir, "Licenses");

    public static void ShowMessage(string caption, string message) => Trace.TraceWarning("{0}: {1}", caption, message);

    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public static string GetSavedLicenseKey(Assembly assembly, Type type) => LicenseManager.CurrentContext.GetSavedLicenseKey(type, assembly);

    /// <summary>
    /// The three serial number characters a key issued for the identifier (case and surrounding spaces ignored) starts with.
    /// </summary>
    public static string ComputeIdentifier(string identifier)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(identifier.Trim().ToUpperInvariant()));
        var value = (hash[0] << 7) | (hash[1] >> 1);
        return SerialNumberEncoding.FromDigits([(byte)(value >> 10 & 31), (byte)(value >> 5 & 31), (byte)(value & 31)]);
    }
}
