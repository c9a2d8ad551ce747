using System.Security.Claims;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;


/// <summary>The outcome of validating an Entra ID token at the token endpoint.</summary>
public record EntraTokenValidationResult(
	EntraTokenValidationStatus Status,
	ClaimsPrincipal? Principal = null
);
