namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Per-method settings block. Every value is optional and is null when omitted from settings.
/// </summary>
public record AuthMethodSettings(
    bool? Enabled = null,
    bool? AutoCreateUsers = null,
    bool? LinkByEmail = null,
    string? TenantId = null,
    string? ClientId = null,
    string? ClientSecret = null,
    string? NativeClientId = null,
    bool? CheckAccountStatus = null);
