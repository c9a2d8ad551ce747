namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// An offered sign-in method as the <c>/.well-known/auth-methods</c> endpoint lists it for the clients: its type
/// (<see cref="Id"/>), its display name and, for Microsoft Entra ID, what a native client needs to sign in silently.
/// </summary>
public sealed record AuthMethodResource(string Id, string Name, string? Authority, string? TenantId, string? NativeClientId)
{
    /// <summary>
    /// Whether a native client can sign in with the method without a browser: it names the authority and the
    /// application the client acquires its token for.
    /// </summary>
    public bool SignsInSilently() => !string.IsNullOrWhiteSpace(Authority) && !string.IsNullOrWhiteSpace(NativeClientId);
}
