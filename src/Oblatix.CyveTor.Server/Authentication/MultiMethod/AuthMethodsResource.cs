namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// The answer of the <c>/.well-known/auth-methods</c> endpoint: the offered sign-in methods and the type of the one
/// to start with, if any (see <see cref="AuthMethodRegistry.GetDefaultMethodType"/>).
/// </summary>
public sealed record AuthMethodsResource(IReadOnlyList<AuthMethodResource> Methods, string? DefaultMethod);
