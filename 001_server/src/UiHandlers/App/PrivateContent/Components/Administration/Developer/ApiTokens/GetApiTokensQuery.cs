/*
 * Answers the request to list all API tokens. It loads the tokens, looks up their owners' display
 * names and their last recorded usage, then returns one model per token whose owner was found,
 * newest first. With no tokens it returns an empty list without querying users or usages.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiTokens;

public class GetApiTokensRequestHandler : IRequestHandler<GetApiTokensRequest, GetApiTokensResponse>
{
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly ApiTokenService _apiTokenService;
    private readonly ApiUsageRecorder _apiUsageRecorder;
    private readonly IUserDatabase _userDatabase;

    public GetApiTokensRequestHandler(
        IEffectiveAuthenticationTypeReader authenticationType,
        ApiTokenService apiTokenService,
        ApiUsageRecorder apiUsageRecorder,
        IUserDatabase userDatabase)
    {
        _authenticationType = authenticationType;
        _apiTokenService = apiTokenService;
        _apiUsageRecorder = apiUsageRecorder;
        _userDatabase = userDatabase;
    }

    public async Task<GetApiTokensResponse> Handle(GetApiTokensRequest request, CancellationToken cancellationToken)
    {
        // The authentication-type check runs before any token, user or usage data is read.
        _authenticationType.AssertMultiMethod(nameof(GetApiTokensRequest));

        var tokens = await _apiTokenService.GetAllAsync(cancellationToken).ConfigureAwait(false);
        if (tokens.Count == 0)
        {
            return new GetApiTokensResponse([]);
        }

        // Only the users referenced by the tokens are requested; ToDictionary then throws if two
        // returned users share a UserId.
        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserIds(tokens.Select(t => t.UserId).ToArray()),
            cancellationToken).ConfigureAwait(false);
        var displayNameByUserId = users.ToDictionary(u => u.UserId, u => u.DisplayName);

        var usages = await _apiUsageRecorder.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Only usage records with Type "token" are kept. If two of them share a TargetId,
        // ToDictionary throws.
        var lastUsedUtcTimeByTokenId = usages
            .Where(u => u.Type == "token")
            .ToDictionary(u => u.TargetId, u => u.LastUsedUtcTime);

        // Tokens whose owner was not returned are dropped. For example, tokens A (owner found) and
        // B (owner missing) yield only A, with a null last-used time if A has no usage entry. The
        // token Id passes through MustNotBeNull before the usage lookup.
        var models = tokens
            .Where(t => displayNameByUserId.ContainsKey(t.UserId))
            .OrderByDescending(t => t.CreatedUtcTime)
            .Select(t => ApiTokenModel.Create(t, displayNameByUserId[t.UserId],
                lastUsedUtcTimeByTokenId.TryGetValue(t.Id.MustNotBeNull("t.Id"), out var lastUsed) ? lastUsed : null))
            .ToArray();

        return new GetApiTokensResponse(models);
    }
}
