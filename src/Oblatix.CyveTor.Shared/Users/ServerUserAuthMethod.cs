namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A way a multi-method user signs in: a password, a Windows account or an Entra ID account. The security stamp
/// changes when the method's sessions are to end.
/// </summary>
public sealed record ServerUserAuthMethod(
    string MethodType,
    string Username,
    string ExternalKey,
    string? Email,
    string? Name,
    string? AccountType,
    string? PasswordHash,
    string? PasswordResetSecret,
    DateTime? PasswordResetDate,
    string SecurityStamp);
