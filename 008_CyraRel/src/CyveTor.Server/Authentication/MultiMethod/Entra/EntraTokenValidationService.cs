using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;


/// <summary>
/// Validates a token issued for the native client against the tenant metadata of the
/// MultiMethodEntra OpenID Connect scheme, reusing that scheme's configuration manager and its
/// cached document.
/// </summary>
public class EntraTokenValidationService
{
	private readonly IOptionsMonitor<OpenIdConnectOptions> _options;
	private readonly ILogger<EntraTokenValidationService> _logger;

	public EntraTokenValidationService(
		IOptionsMonitor<OpenIdConnectOptions> options,
		ILogger<EntraTokenValidationService> logger
	)
	{
		_options = options;
		_logger = logger;
	}

	public async Task<EntraTokenValidationResult> ValidateAsync(
		string token,
		string nativeClientId,
		CancellationToken cancellationToken = default
	)
	{
		// A scheme without a configuration manager is a setup error, so it throws instead of
		// returning a status.
		var configurationManager = _options.Get("MultiMethodEntra").ConfigurationManager
			?? throw new InvalidOperationException("The Entra scheme has no configuration manager.");

		var configuration = await GetConfigurationAsync(configurationManager, cancellationToken).ConfigureAwait(false);
		if(configuration is null)
			return new(EntraTokenValidationStatus.MetadataUnavailable);

		var handler = new JsonWebTokenHandler();
		var validation = await handler.ValidateTokenAsync(
			token,
			CreateValidationParameters(configuration, nativeClientId)
		).ConfigureAwait(false);

		// A freshly rotated tenant key shows up as an unknown key id. Request the document again, once,
		// before the signing keys are declared unavailable.
		if(IsUnknownSigningKey(validation))
		{
			configurationManager.RequestRefresh();

			configuration = await GetConfigurationAsync(configurationManager, cancellationToken).ConfigureAwait(false);
			if(configuration is null)
				return new(EntraTokenValidationStatus.SigningKeysUnavailable);

			validation = await handler.ValidateTokenAsync(
				token,
				CreateValidationParameters(configuration, nativeClientId)
			).ConfigureAwait(false);
		}

		// A key still unknown after the refresh is reported as unavailable, not invalid, so a key
		// not yet published is not taken as a bad token.
		if(IsUnknownSigningKey(validation))
		{
			_logger.LogWarning("Entra token exchange is waiting for an available Microsoft signing key.");
			return new(EntraTokenValidationStatus.SigningKeysUnavailable);
		}

		// Only the exception type name is logged, never its message or the token.
		if(validation.IsValid is false)
		{
			_logger.LogWarning(
				"Entra token exchange refused a token: {FailureType}.",
				validation.Exception?.GetType().Name
			);
			return new(EntraTokenValidationStatus.InvalidToken);
		}

		return new(EntraTokenValidationStatus.Succeeded, new(validation.ClaimsIdentity));
	}

	private async Task<OpenIdConnectConfiguration?> GetConfigurationAsync(
		IConfigurationManager<OpenIdConnectConfiguration> configurationManager,
		CancellationToken cancellationToken
	)
	{
		try
		{
			return await configurationManager.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
		}
		catch(Exception ex) when(cancellationToken.IsCancellationRequested is false)
		{
			// The discovery document is fetched from Microsoft over the Internet. Being unreachable or
			// returning something unreadable is an operational outcome, not a thrown exception poorly
			// shown to the person signing in.
			_logger.LogWarning(ex, "Entra token exchange could not read the tenant's discovery document.");
			return null;
		}
	}

	/// <summary>
	/// Only issuer, audience and signing keys are set here, so lifetime and the other checks keep
	/// the library defaults.
	/// </summary>
	private static TokenValidationParameters CreateValidationParameters(
		OpenIdConnectConfiguration configuration,
		string nativeClientId
	)
		=> new()
		{
			// The tenant is the authority the client asked for, so its issuer is the only one accepted.
			ValidIssuer = configuration.Issuer,
			ValidAudience = nativeClientId,
			IssuerSigningKeys = configuration.SigningKeys,
		};

	internal static bool IsUnknownSigningKey(TokenValidationResult validation)
		=> validation.IsValid is false
			&& validation.Exception is SecurityTokenSignatureKeyNotFoundException;
}
