/*
 * Handles an administration UI request to create an API token for a given user. It checks the
 * effective authentication mode, delegates creation to ApiTokenService, and returns the new
 * token's model together with its value, which the response carries beside the model.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiTokens;

[UiRequest(UiRequestAccess.Administration)]
public record CreateApiTokenRequest(int UserId, string TokenName, DateTimeOffset? ExpiresTime) : IRequest<CreateApiTokenResponse>;

public record CreateApiTokenResponse(ApiTokenModel Token, string Value);

public class CreateApiTokenRequestHandler : IRequestHandler<CreateApiTokenRequest, CreateApiTokenResponse>
{
    private readonly IEffectiveAuthenticationTypeReader _authenticationType;
    private readonly ApiTokenService _apiTokenService;

    public CreateApiTokenRequestHandler(IEffectiveAuthenticationTypeReader authenticationType, ApiTokenService apiTokenService)
    {
        _authenticationType = authenticationType;
        _apiTokenService = apiTokenService;
    }

    public async Task<CreateApiTokenResponse> Handle(CreateApiTokenRequest request, CancellationToken cancellationToken)
    {
        // The check comes before the service call, so a failing check leaves no token behind.
        _authenticationType.AssertMultiMethod(nameof(CreateApiTokenRequest));

        // A null name from the client reaches the service as an empty string.
        var tokenName = request.TokenName ?? "";

        // ExpiresTime is passed as its UTC DateTime; a null ExpiresTime stays null.
        var result =
            await _apiTokenService.CreateAsync(request.UserId, tokenName, request.ExpiresTime?.UtcDateTime, cancellationToken)
                                  .ConfigureAwait(false);

        // LastUsedTime is null because a token that was just created has no recorded use.
        return new CreateApiTokenResponse(ApiTokenModel.Create(result.Token, result.User.DisplayName, null), result.Value);
    }
}
