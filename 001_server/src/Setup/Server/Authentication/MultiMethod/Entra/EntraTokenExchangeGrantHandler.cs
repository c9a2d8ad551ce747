/*
 * Exchanges a Microsoft ID token, posted by a native client under a custom grant type, for a
 * CyveTor sign-in. The request must pass the checks in order: Entra is offered, a native client ID
 * is configured, a subject_token is present, and its declared type is an ID token. The token is
 * then validated by EntraTokenValidationService with the native client ID as audience, checked
 * against the configured tenant, and mapped to an identity. That identity is resolved to an
 * active, undeleted user, recorded as a sign-in, and handed to TokenGrants.SignIn. Token problems
 * answer invalid_grant, and Microsoft being unreachable answers server_error.
 */
using System;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// The token grant the Windows native client trades its silently acquired Microsoft ID token for. The client never
/// receives a CyveTor token from the browser round trip; this grant is its way in.
/// </summary>
/// <remarks>
/// The grant stands behind the same offering gate as the interactive redirect flow and tells the client why
/// Microsoft sign-in is unavailable rather than leaving it to guess.
/// </remarks>
public class EntraTokenExchangeGrantHandler : ITokenGrantHandler
{
    /// <summary>
    /// The grant_type value a client sends to select this handler; GrantType returns it to satisfy
    /// ITokenGrantHandler.
    /// </summary>
    public const string EntraTokenExchangeGrantType = "urn:cyvetor:entra-token-exchange";

    /// <summary>
    /// Names of the form parameters that carry the Microsoft token and its declared type.
    /// </summary>
    private const string SubjectTokenParameter = "subject_token";
    private const string SubjectTokenTypeParameter = "subject_token_type";

    /// <summary>
    /// One shared message for every account refusal, so the response never tells an unknown account
    /// from a deleted, inactive or unrecorded one; only the logs say which.
    /// </summary>
    private const string RefusedAccountDescription = "The Microsoft account cannot sign in to this server.";

    private readonly Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry _methodRegistry;
    private readonly EntraTokenValidationService _tokenValidationService;
    private readonly IMultiMethodSignInUserResolver _signInUserResolver;
    private readonly IMultiMethodSignInRecorder _signInRecorder;
    private readonly EntraSignInIdentityService _identityService;
    private readonly ILogger<EntraTokenExchangeGrantHandler> _logger;

    public EntraTokenExchangeGrantHandler(
        Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings appSettings,
        AuthMethodRegistry methodRegistry,
        EntraTokenValidationService tokenValidationService,
        IMultiMethodSignInUserResolver signInUserResolver,
        IMultiMethodSignInRecorder signInRecorder,
        EntraSignInIdentityService identityService,
        ILogger<EntraTokenExchangeGrantHandler> logger)
    {
        _appSettings = appSettings;
        _methodRegistry = methodRegistry;
        _tokenValidationService = tokenValidationService;
        _signInUserResolver = signInUserResolver;
        _signInRecorder = signInRecorder;
        _identityService = identityService;
        _logger = logger;
    }

    public string GrantType => EntraTokenExchangeGrantType;

    public async System.Threading.Tasks.Task<IResult> HandleGrantAsync(HttpContext context, OpenIddictRequest request)
    {
        // A single snapshot is read so that the offering check and the Entra configuration below
        // come from the same settings.
        var settingsSnapshot = _appSettings.GetSnapshot();
        if (!_methodRegistry.IsOffered("entra", settingsSnapshot))
        {
            return TokenGrants.InvalidGrant("Microsoft sign-in is not enabled on this server.");
        }

        // A missing Entra configuration and a blank NativeClientId both refuse here, because the
        // native client ID is the audience the Microsoft token must carry.
        var entraConfiguration = settingsSnapshot.GetEntraConfiguration();
        var nativeClientId = entraConfiguration?.NativeClientId;
        if (string.IsNullOrWhiteSpace(nativeClientId))
        {
            return TokenGrants.InvalidGrant("Silent Microsoft sign-in is not configured on this server.");
        }

        // A missing parameter yields null and a whitespace one counts as missing, both answering
        // invalid_request.
        var subjectToken = (string?)request.GetParameter(SubjectTokenParameter);
        if (string.IsNullOrWhiteSpace(subjectToken))
        {
            return TokenGrants.InvalidRequest($"The '{SubjectTokenParameter}' parameter is missing.");
        }

        // Exact string match: an absent type or any other token type is refused before any network
        // call to Microsoft.
        if ((string?)request.GetParameter(SubjectTokenTypeParameter)
            != "urn:ietf:params:oauth:token-type:id_token")
        {
            return TokenGrants.InvalidRequest(
                $"The '{SubjectTokenTypeParameter}' parameter must be 'urn:ietf:params:oauth:token-type:id_token'.");
        }

        // RequestAborted is passed so that a client disconnect cancels the discovery fetch and
        // validation instead of finishing them.
        var validation = await _tokenValidationService
            .ValidateAsync(subjectToken, nativeClientId, context.RequestAborted)
            .ConfigureAwait(false);
        // InvalidToken maps to invalid_grant, while MetadataUnavailable and SigningKeysUnavailable
        // map to server_error so the client can tell a bad token from a temporary outage; any
        // other status throws.
        switch (validation.Status)
        {
            case EntraTokenValidationStatus.Succeeded:
                // A null TenantId in the configuration makes IsValid refuse, so a tenant must be
                // configured for this grant to succeed.
                if (!EntraTenantValidator.IsValid(validation.Principal, entraConfiguration?.TenantId, _logger))
                {
                    return TokenGrants.InvalidGrant("The Microsoft token is not valid for this server.");
                }

                // The validation service always sets a principal for Succeeded, so MustNotBeNull
                // holds on this branch.
                var identity = _identityService.CreateIdentity(
                    validation.Principal.MustNotBeNull());
                if (identity is null)
                {
                    return TokenGrants.InvalidGrant("The Microsoft token does not name an account.");
                }

                // The resolver may create an account, so the status checks below still apply to a
                // user it has just made.
                var knownUser = await _signInUserResolver
                    .ResolveOrCreateAsync(identity, context.RequestAborted)
                    .ConfigureAwait(false);
                // A user is refused if it is missing, deleted, or in any status other than Active.
                if (knownUser is null || knownUser.Deleted || knownUser.ActiveStatus != UserActiveStatus.Active)
                {
                    if (knownUser is null)
                    {
                        _logger.LogWarning(
                            "Entra token exchange for object id {ObjectId} did not resolve to a user; the sign-in is refused.",
                            identity.ExternalKey);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Entra token exchange for object id {ObjectId} resolved to user {UserId} with status {Status}; the sign-in is refused.",
                            identity.ExternalKey,
                            knownUser.UserId,
                            knownUser.ActiveStatus);
                    }

                    return TokenGrants.InvalidGrant(RefusedAccountDescription);
                }

                // Recording returns the saved user, which is what the token is issued for; null
                // from it refuses the sign-in with the shared message.
                var savedSignInUser = await _signInRecorder
                    .RecordSuccessfulSignInAsync(
                        knownUser.UserId,
                        "entra",
                        identity.ExternalKey,
                        context.RequestAborted)
                    .ConfigureAwait(false);
                if (savedSignInUser is null)
                {
                    return TokenGrants.InvalidGrant(RefusedAccountDescription);
                }

                // No temporary password to revoke: a Microsoft account has no password of CyveTor's to strip.
                return TokenGrants.SignIn(
                    savedSignInUser,
                    identity.ExternalKey,
                    "entra",
                    request);

            case EntraTokenValidationStatus.InvalidToken:
                return TokenGrants.InvalidGrant("The Microsoft token is not valid for this server.");

            case EntraTokenValidationStatus.MetadataUnavailable:
                return TokenGrants.ServerError("Microsoft could not be reached to validate the sign-in.");

            case EntraTokenValidationStatus.SigningKeysUnavailable:
                return TokenGrants.ServerError("Microsoft signing keys are not yet available to validate the sign-in.");

            // Reached only for a status value outside the four handled cases.
            default:
                throw new InvalidOperationException(
                    $"Unknown Entra token validation status: {validation.Status}.");
        }
    }
}
