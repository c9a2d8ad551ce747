/*
 * Validates an Entra ID token against the OpenID Connect configuration held by the
 * "MultiMethodEntra" scheme's configuration manager and reports a status, with a principal on
 * success. A discovery document that cannot be read gives MetadataUnavailable. The token is
 * checked for issuer, audience and signature; when its signing key is not found, the manager is
 * asked to refresh and validation is retried once. A key still missing after that gives
 * SigningKeysUnavailable, and any other failure gives InvalidToken.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// Principal is set only together with Succeeded; every other status leaves it null.
/// </summary>
public record EntraTokenValidationResult(
    EntraTokenValidationStatus Status,
    ClaimsPrincipal? Principal = null);

/// <summary>
/// Validates Entra tokens through the tenant-authority configuration manager owned by the registered Entra OIDC scheme.
/// The manager is the single path for discovery, key, and last-known-good cache management across the server.
/// </summary>
public class EntraTokenValidationService
{
    /// <summary>
    /// Named options are read at each call, so the configuration manager comes from the current
    /// options of the Entra scheme.
    /// </summary>
    private readonly IOptionsMonitor<OpenIdConnectOptions> _options;
    private readonly ILogger<EntraTokenValidationService> _logger;

    public EntraTokenValidationService(
        IOptionsMonitor<OpenIdConnectOptions> options,
        ILogger<EntraTokenValidationService> logger)
    {
        _options = options;
        _logger = logger;
    }

    public async Task<EntraTokenValidationResult> ValidateAsync(
        string token,
        string nativeClientId,
        CancellationToken cancellationToken = default)
    {
        // A scheme without a configuration manager throws rather than returning a status, so the
        // grant handler's switch never sees this case.
        var configurationManager = _options.Get("MultiMethodEntra")
                                       .ConfigurationManager
                                   ?? throw new InvalidOperationException(
                                       "The Entra scheme has no configuration manager.");

        var configuration = await GetConfigurationAsync(configurationManager, cancellationToken)
            .ConfigureAwait(false);
        if (configuration is null)
        {
            return new EntraTokenValidationResult(EntraTokenValidationStatus.MetadataUnavailable);
        }

        var handler = new JsonWebTokenHandler();
        var result = await handler.ValidateTokenAsync(
                token,
                CreateValidationParameters(configuration, nativeClientId))
            .ConfigureAwait(false);

        // A missing key usually means Microsoft published keys the cached document lacks;
        // RequestRefresh marks the cache for refetch and the token is validated once more against
        // the refreshed keys.
        if (IsSigningKeyMissing(result))
        {
            configurationManager.RequestRefresh();
            var refreshedConfiguration = await GetConfigurationAsync(configurationManager, cancellationToken)
                .ConfigureAwait(false);
            if (refreshedConfiguration is null)
            {
                return new EntraTokenValidationResult(EntraTokenValidationStatus.SigningKeysUnavailable);
            }

            result = await handler.ValidateTokenAsync(
                    token,
                    CreateValidationParameters(refreshedConfiguration, nativeClientId))
                .ConfigureAwait(false);
        }

        // Checked again after the single retry; a key still absent is reported as unavailable
        // rather than invalid, so the caller answers server_error instead of rejecting the token.
        if (IsSigningKeyMissing(result))
        {
            _logger.LogWarning(
                "Entra token exchange is waiting for an available Microsoft signing key.");
            return new EntraTokenValidationResult(EntraTokenValidationStatus.SigningKeysUnavailable);
        }

        if (!result.IsValid)
        {
            // Only the exception type name is logged, keeping the token and its claims out of the
            // logs.
            _logger.LogWarning(
                "Entra token exchange refused a token: {FailureType}.",
                result.Exception?.GetType().Name);
            return new EntraTokenValidationResult(EntraTokenValidationStatus.InvalidToken);
        }

        return new EntraTokenValidationResult(
            EntraTokenValidationStatus.Succeeded,
            new ClaimsPrincipal(result.ClaimsIdentity));
    }

    private async Task<OpenIdConnectConfiguration?> GetConfigurationAsync(
        IConfigurationManager<OpenIdConnectConfiguration> configurationManager,
        CancellationToken cancellationToken)
    {
        try
        {
            return await configurationManager.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(
                exception,
                "Entra token exchange could not read the tenant's discovery document.");
            return null;
        }
    }

    /// <summary>
    /// Only issuer, audience and signing keys are set; the other checks keep the library defaults.
    /// For example, a token whose aud is another application fails here with an InvalidToken
    /// result.
    /// </summary>
    private static TokenValidationParameters CreateValidationParameters(
        OpenIdConnectConfiguration configuration,
        string nativeClientId)
    {
        return new TokenValidationParameters
        {
            ValidIssuer = configuration.Issuer,
            ValidAudience = nativeClientId,
            IssuerSigningKeys = configuration.SigningKeys,
        };
    }

    internal static bool IsSigningKeyMissing(TokenValidationResult result)
    {
        // True only for a failed result whose exception is
        // SecurityTokenSignatureKeyNotFoundException; a valid result or any other failure returns
        // false.
        return !result.IsValid && result.Exception is SecurityTokenSignatureKeyNotFoundException;
    }
}
