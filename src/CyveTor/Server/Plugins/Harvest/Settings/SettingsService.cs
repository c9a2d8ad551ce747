using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CyveTor.Server.Plugins.Harvest.Authentication.Models;
using CyveTor.Server.Plugins.Harvest.DataAccess;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;

namespace CyveTor.Server.Plugins.Harvest.Settings;

/// <summary>
/// Saves what a Harvest sign-in gives. An administrator's connection keeps the Harvest account and its refresh token
/// in the tenant's settings; a user's connection keeps the user's refresh token and Harvest user id in the user's
/// settings, and the tenant's settings map each Harvest user to the one server user connected with it.
/// </summary>
public class SettingsService(GlobalAppSettings appSettings, IUserAccessor userAccessor, ITenantAccessor tenantAccessor,
    IHttpClientFactory httpClientFactory, IE ie)
{
    private const string AccountIdKey = "plugins.harvest.accountId";
    private const string RefreshTokenKey = "plugins.harvest.refreshToken";
    private const string ConnectedUsersKey = "plugins.harvest.connectedUsers";

    private SettingsScope[] TenantScopes => tenantAccessor.Tenant.UserId is { } tenantUserId ? SettingsScopes.User(tenantUserId) : SettingsScopes.Global;

    /// <summary>
    /// Saves the administrator's tokens and the Harvest account the scope grants (<c>harvest:{accountId}</c>).
    /// </summary>
    public async Task SaveAdminDataAsync(HarvestCredentials tokens, string scope)
    {
        var accountId = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => s.StartsWith("harvest:", StringComparison.Ordinal))
            .Select(s => s["harvest:".Length..])
            .FirstOrDefault() ?? throw new InvalidOperationException($"The scope '{scope}' grants no Harvest account.");

        await using var updater = await appSettings.GetUpdaterAsync(TenantScopes).ConfigureAwait(false);
        updater.Update(AccountIdKey, accountId);
        updater.Update(RefreshTokenKey, ie.E(tokens.RefreshToken));
        await updater.CommitAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Saves the signed-in user's connection; false where another user is connected with the same Harvest user.
    /// </summary>
    public async Task<bool> TryGetAndSaveUsersDataAsync(HarvestCredentials tokens)
    {
        var userId = userAccessor.User.UserId;
        var accountId = appSettings.GetSnapshot(TenantScopes).Get<string?>(AccountIdKey)
            ?? throw new InvalidOperationException("Harvest is not connected by an administrator.");

        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.harvestapp.com/v2/users/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        request.Headers.Add("Harvest-Account-Id", accountId);
        request.Headers.UserAgent.ParseAdd("CyveTor");
        using var httpClient = httpClientFactory.CreateClient();
        using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var harvestUser = await response.Content.ReadFromJsonAsync<HarvestUserDto>().ConfigureAwait(false)
            ?? throw new HttpRequestException("Harvest returned no user.");
        var harvestUserId = harvestUser.Id.ToString(CultureInfo.InvariantCulture);

        await using (var updater = await appSettings.GetUpdaterAsync(TenantScopes).ConfigureAwait(false))
        {
            var connectedUsers = updater.Get<Dictionary<string, int>?>(ConnectedUsersKey) ?? [];
            if (connectedUsers.TryGetValue(harvestUserId, out var connectedUserId) && connectedUserId != userId)
            {
                return false;
            }
            connectedUsers[harvestUserId] = userId;
            updater.Update(ConnectedUsersKey, connectedUsers);
            await updater.CommitAsync().ConfigureAwait(false);
        }

        await using var userUpdater = await appSettings.GetUpdaterAsync(SettingsScopes.User(userId)).ConfigureAwait(false);
        userUpdater.Update("plugins.harvest.userId", harvestUserId);
        userUpdater.Update("plugins.harvest.userRefreshToken", ie.E(tokens.RefreshToken));
        await userUpdater.CommitAsync().ConfigureAwait(false);
        return true;
    }
}
