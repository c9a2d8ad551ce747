using Oblatix.CyveTor.Server.ClientSettings.Dto;

namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Checks the licensing client settings before their license link is read.
/// </summary>
internal static class LicensingSettingsHelper
{
    /// <summary>
    /// Throws where a stored license link is neither "unlinked" nor "ServerUniqueId:ServiceToken", the forms
    /// <see cref="LicenseLink.DeserializeFromServerStorage"/> reads.
    /// </summary>
    public static void Prepare(ClientSettingsLicensingDto licensing)
    {
        var value = licensing?.License;
        if (string.IsNullOrWhiteSpace(value) || value == "unlinked")
        {
            return;
        }

        var parts = value.Split(':');
        if (parts.Length != 2 || parts.Any(string.IsNullOrWhiteSpace))
        {
            throw new FormatException($"The stored license link '{value}' is neither 'unlinked' nor 'ServerUniqueId:ServiceToken'.");
        }
    }
}
