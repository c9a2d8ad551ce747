using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// The CyraRel application of a Microsoft Entra ID tenant the sign-in is redirected to.
/// The client secret is held decrypted; it is stored encrypted
/// (<see cref="EntraSettingsExtensions.SetEntraConfiguration"/>).
/// </summary>
public record EntraConfiguration(
    Guid? TenantId,
    string ClientId,
    string ClientSecret,
    string? NativeClientId)
{
    /// <summary>Whether the sign-in through Entra can start at all.</summary>
    public bool IsComplete => TenantId.HasValue && !String.IsNullOrWhiteSpace(ClientId)
                                                && !String.IsNullOrWhiteSpace(ClientSecret);

    public static EntraConfiguration FromSettings(AuthMethodSettings settings)
    {
        return FromSettings(settings, out _);
    }

    /// <summary>
    /// The secret is encrypted at rest, so a value encrypted with another server key fails to
    /// decrypt.
    /// </summary>
    /// <param name="secretException">
    /// The decrypt failure, if any. When one occurs, the secret is empty and the method is not
    /// available.
    /// </param>
    public static EntraConfiguration FromSettings(AuthMethodSettings settings, out Exception? secretException)
    {
        return new EntraConfiguration(
            ParseTenantId(settings.TenantId),
            settings.ClientId ?? "",
            DecryptClientSecret(settings.ClientSecret, out secretException),
            settings.NativeClientId);
    }

    public static Guid? ParseTenantId(string? tenantId)
    {
        // Surrounding whitespace is ignored, and Guid.Empty counts as no tenant, so IsComplete
        // stays false for it.
        return Guid.TryParse(tenantId?.Trim(), out var parsed) && parsed != Guid.Empty ? parsed : null;
    }

    private static string DecryptClientSecret(string? storedValue, out Exception? secretException)
    {
        secretException = null;

        // A missing secret is not a decrypt failure, so it leaves secretException null and nothing
        // is logged for it.
        if (String.IsNullOrEmpty(storedValue))
        {
            return "";
        }

        try
        {
            return EncryptionHelper.Decrypt(storedValue);
        }
        catch (Exception e)
        {
            // Decrypt failures never throw from here: the secret becomes empty, IsComplete turns
            // false, and the caller decides whether to log.
            secretException = e;
            return "";
        }
    }
}
