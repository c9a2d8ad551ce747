/*
 * Tells the day view whether the current user may delete tracked data and screenshots. It reads
 * that user's cached client settings and parses their JSON content into a settings DTO.
 */
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;
using System.Text.Json;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class GetUserClientSettingsRequestHandler : IRequestHandler<GetUserClientSettingsRequest, GetUserClientSettingsResponse>
{
    private readonly IClientSettingsCache _clientSettingsCache;
    private readonly IUserAccessor _userAccessor;

    public GetUserClientSettingsRequestHandler(IUserAccessor userAccessor, IClientSettingsCache clientSettingsCache)
    {
        _userAccessor = userAccessor;
        _clientSettingsCache = clientSettingsCache;
    }

    public Task<GetUserClientSettingsResponse> Handle(GetUserClientSettingsRequest request, CancellationToken cancellationToken)
    {
        var clientSettings = _clientSettingsCache.Get(_userAccessor.User.UserId);
        // Deserialization runs on every call, and the cache only spares the settings lookup.
        var dto = JsonSerializer.Deserialize<ClientSettingsDto>(clientSettings.Content,
            new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true, // In case case in Json is different
            });
        // The permission defaults to true whenever the parsed DTO or its tracking section is null,
        // for example when the content is the JSON literal null.
        return Task.FromResult(GetUserClientSettingsResponse.Create(dto?.Tracking?.AllowDeleteTrackedDataAndScreenshots ?? true));
    }
}
