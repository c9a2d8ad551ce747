using Microsoft.AspNetCore.Authorization;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Requires the multi-method bearer token to carry the OAuth scope <see cref="Scope"/> (see
/// <see cref="MultiMethodScopeAuthorizationHandler"/>).
/// </summary>
public sealed record MultiMethodScopeRequirement(string Scope) : IAuthorizationRequirement;
