using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Builds the links that mails and the user administration hand out, on the server's public address from the
/// settings (<see cref="IGlobalAppSettingsSnapshot"/>.GetActualServerUrl()).
/// </summary>
public class MailUrlBuilder(GlobalAppSettings appSettings)
{
    /// <summary>
    /// Trailing slashes are cut so that appended paths such as "/authentication/setPassword/…"
    /// never produce a double slash.
    /// </summary>
    public string GetServerUrl() => appSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/');

    /// <summary>
    /// The page where the holder of a password link secret (activation, invitation or reset) sets the password.
    /// </summary>
    public string GetSetPasswordUrl(string secret) =>
        $"{GetServerUrl()}/authentication/setPassword/{Uri.EscapeDataString(secret)}";
}
