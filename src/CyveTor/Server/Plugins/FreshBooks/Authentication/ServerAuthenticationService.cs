/*
 * Hands out a FreshBooks access token for the current tenant and refreshes it at FreshBooks' OAuth
 * token endpoint when needed. The configuration and refresh token come from the tenant's settings
 * scope: the tenant user's settings, or the global ones when the tenant has no user. If either is
 * missing, the result is null. Access tokens are cached in memory under the refresh token that
 * produced them, so a cached token is found only while that refresh token is still the stored one.
 * The whole lookup, refresh and save runs under one async lock.
 */
using System.Net.Http.Json;
using CyveTor.Server.Plugins.FreshBooks.Settings;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.FreshBooks.Authentication;

/// <summary>
/// Gives a valid access token of the FreshBooks connection; null where FreshBooks is not configured or connected.
/// The connection is the tenant's; FreshBooks refresh tokens are single-use, so each refresh stores the new one in the
/// tenant's settings, one refresh at a time.
/// </summary>
public class ServerAuthenticationService(GlobalAppSettings appSettings, ITenantAccessor tenantAccessor, IHttpClientFactory httpClientFactory,
    IE ie, TimeProvider timeProvider)
{
    /// <summary>
    /// Entries age out after a day whatever their expiry, and the five-minute check below decides
    /// whether a token is still valid. When a refresh stores a new refresh token, the entry under
    /// the old one is no longer reachable.
    /// </summary>
    private readonly LruCache<string, (string AccessToken, DateTimeOffset ExpirationTime)> _accessTokens = new(maxAge: TimeSpan.FromDays(1));
    private readonly AsyncLock _refreshLock = new();

    public async Task<Credentials?> EnsureAuthenticatedAsync()
    {
        // The lock is held across the HTTP call and the settings commit. A second caller therefore
        // waits, then reads the rotated refresh token and finds the access token cached under it.
        using var _ = await _refreshLock.LockAsync().ConfigureAwait(false);
        var tenantScopes = tenantAccessor.Tenant.UserId is { } tenantUserId ? SettingsScopes.User(tenantUserId) : SettingsScopes.Global;
        var snapshot = appSettings.GetSnapshot(tenantScopes);
        if (snapshot.GetFreshBooksConfiguration(ie) is not { } configuration || snapshot.GetFreshBooksRefreshToken(ie) is not { } refreshToken)
        {
            return null;
        }
        // A cached token is reused only while more than five minutes remain. For example, a token
        // expiring at 12:04 fails the check at 12:00, and a refresh follows.
        if (_accessTokens.TryGetValue(refreshToken, out var cached) && cached.ExpirationTime > timeProvider.GetUtcNow().AddMinutes(5))
        {
            return new Credentials(cached.AccessToken, refreshToken);
        }

        using var httpClient = httpClientFactory.CreateClient();
        using var response = await httpClient.PostAsync("https://api.freshbooks.com/auth/oauth/token", JsonContent.Create(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = configuration.ClientId,
            ["client_secret"] = configuration.ClientSecret,
            ["refresh_token"] = refreshToken,
            ["redirect_uri"] = configuration.RedirectUri
        })).ConfigureAwait(false);
        // A failed refresh throws, with the response body as the message, and leaves the stored
        // refresh token unchanged.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(await response.Content.ReadAsStringAsync().ConfigureAwait(false), null, response.StatusCode);
        }
        var tokens = await response.Content.ReadFromJsonAsync<FreshBooksTokensDto>().ConfigureAwait(false)
            ?? throw new HttpRequestException("FreshBooks returned no tokens.");

        // The new refresh token is written back to the same scope it was read from, so the next
        // call reads it.
        await using (var updater = await appSettings.GetUpdaterAsync(tenantScopes).ConfigureAwait(false))
        {
            updater.SetFreshBooksRefreshToken(tokens.RefreshToken, ie);
            await updater.CommitAsync().ConfigureAwait(false);
        }
        // ExpiresIn counts seconds. For example, 3600 sets the expiry one hour from now, so the
        // five-minute check keeps reusing the token for 55 minutes.
        _accessTokens[tokens.RefreshToken] = (tokens.AccessToken, timeProvider.GetUtcNow().AddSeconds(tokens.ExpiresIn));
        return new Credentials(tokens.AccessToken, tokens.RefreshToken);
    }
}
