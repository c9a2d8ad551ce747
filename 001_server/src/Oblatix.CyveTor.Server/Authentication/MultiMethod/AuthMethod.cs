namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Browser auth method the admin page lets users pick between.
/// </summary>
/// <param name="Type">Auth method type string.</param>
/// <param name="Enabled">Whether the method is enabled in settings.</param>
/// <param name="IsConfigured">Whether the required server-side credentials are present.</param>
/// <param name="IsDirectoryBacked">Whether the method is backed by a directory.</param>
/// <param name="AutoCreateUsers">Whether first login with the method provisions a user.</param>
/// <param name="LinkByEmail">Whether users may be linked by matching e-mail.</param>
public record AuthMethod(
    string Type,
    bool Enabled,
    bool IsConfigured,
    bool IsDirectoryBacked,
    bool AutoCreateUsers,
    bool LinkByEmail)
{
    /// <summary>
    /// True when the method is both enabled and configured.
    /// </summary>
    public bool IsOffered => Enabled && IsConfigured;
}
