using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>Reads and writes the Entra settings.</summary>
public static class EntraSettingsExtensions
{
    public static EntraConfiguration? GetEntraConfiguration(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.GetEntraConfiguration(out _);
    }

    /// <summary>
    /// The secret is encrypted at rest, so a value encrypted with another server key fails to
    /// decrypt.
    /// </summary>
    /// <param name="secretException">
    /// The decrypt failure, if any. When one occurs, the secret is empty and the method is not
    /// available.
    /// </param>
    public static EntraConfiguration? GetEntraConfiguration(
        this IGlobalAppSettingsSnapshot snapshot, out Exception? secretException)
    {
        // No "entra" method at all gives null with no exception, so callers log nothing.
        var method = snapshot.GetAuthenticationMethods().GetValueOrDefault("entra");
        if (method == null)
        {
            secretException = null;
            return null;
        }

        return EntraConfiguration.FromSettings(method, out secretException);
    }

    /// <summary>
    /// Writes the configuration, with the client secret encrypted.
    /// </summary>
    public static void SetEntraConfiguration(
        [DisallowNull] this IGlobalAppSettingsUpdater updater, EntraConfiguration configuration)
    {
        // "D" writes the hyphenated 36-character form, which ParseTenantId reads back. A null
        // tenant clears the value.
        updater.Update(MethodPath("tenantId"), configuration.TenantId?.ToString("D"));
        updater.Update(MethodPath("clientId"), configuration.ClientId);
        // A blank secret is stored as null, not encrypted, so reading it back gives an empty
        // secret without a decrypt attempt.
        updater.Update(MethodPath("clientSecret"), String.IsNullOrWhiteSpace(configuration.ClientSecret)
            ? null
            : EncryptionHelper.Encrypt(configuration.ClientSecret));
        // A blank native client id is stored as null, like the secret.
        updater.Update(MethodPath("nativeClientId"), String.IsNullOrWhiteSpace(configuration.NativeClientId)
            ? null
            : configuration.NativeClientId);
    }

    /// <summary>
    /// Removes the configuration; the method's other settings stay.
    /// </summary>
    public static void DeleteEntraConfiguration([DisallowNull] this IGlobalAppSettingsUpdater updater)
    {
        // Only these four keys are cleared; anything else under the method path is left as it is.
        updater.Update(MethodPath("tenantId"), null);
        updater.Update(MethodPath("clientId"), null);
        updater.Update(MethodPath("clientSecret"), null);
        updater.Update(MethodPath("nativeClientId"), null);
    }

    private static string MethodPath(string key)
    {
        return MultiMethodSettingsExtensions.MethodPath("entra", key);
    }
}
