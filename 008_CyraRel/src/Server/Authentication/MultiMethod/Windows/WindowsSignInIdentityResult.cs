namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

/// <summary>A found identity, or the reason none could be found.</summary>
public record WindowsSignInIdentityResult(
    WindowsSignInIdentityStatus Status,
    AuthMethodIdentity? Identity = null
);
