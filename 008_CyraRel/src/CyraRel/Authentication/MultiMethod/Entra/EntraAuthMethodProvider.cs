/*
 * Looks up, bulk-fetches and searches user accounts in Microsoft Entra ID through Microsoft Graph,
 * and tests whether a given configuration can read the directory. Each directory call first gets
 * an app-only access token by the client-credentials grant from the tenant's token endpoint, then
 * sends a bearer-authorized request under the Graph v1.0 base URL and parses the JSON answer.
 * Lookups read the configuration from a settings snapshot at call time, while the connection test
 * uses the configuration it is given. Failed answers become DirectoryReadException with a sync
 * error code when the status or transport failure maps to one, and HttpRequestException otherwise.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Server.Authentication.Providers;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ai;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// <para>Account availability is coarse: only <c>accountEnabled</c> is read from the directory.</para>
/// </summary>
public class EntraAuthMethodProvider : IDirectoryAuthMethodProvider, IAuthMethodProvider
{
    /// <summary>
    /// Number of ids sent per getByIds request; for example 2500 distinct keys become three
    /// requests of 1000, 1000 and 500 ids.
    /// </summary>
    private const int MaximumBulkIds = 1000;

    /// <summary>
    /// Applies only to TestConnectionAsync, where it is linked with the caller's token.
    /// </summary>
    private static readonly TimeSpan ConnectionTestTimeout = TimeSpan.FromSeconds(10);

    public const string SignInPath = "/sign-in/entra";
    public const string CallbackPath = "/sign-in/entra/callback";

    // select_account makes Microsoft Entra ID show the account picker even when
    // the browser has a remembered Microsoft session.
    public const string InteractivePrompt = "select_account";

    /// <summary>
    /// ToAccount reads id, userPrincipalName, mail and displayName with GetProperty, which throws
    /// when a property is absent, so these four names must stay in this list.
    /// </summary>
    private const string SelectedProperties = "id,userPrincipalName,mail,displayName,accountEnabled";

    private readonly GlobalAppSettings _appSettings;
    /// <summary>
    /// Supplies the per-tenant authority and token endpoint.
    /// </summary>
    private readonly EntraInstance _entraInstance;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly TimeProvider _timeProvider;

    public EntraAuthMethodProvider(GlobalAppSettings appSettings, EntraInstance entraInstance,
        IHttpClientFactory httpClientFactory, TimeProvider timeProvider)
    {
        _appSettings = appSettings;
        _entraInstance = entraInstance;
        _httpClientFactory = httpClientFactory;
        _timeProvider = timeProvider;
    }

    public string MethodType => "entra";
    public bool IsDirectoryBacked => true;
    public bool CanLinkByEmail => true;
    public bool IsSupportedByHost => true;
    public bool IsEnabledByDefault => false;
    /// <summary>
    /// Settings count as configured only when the configuration built from them reports IsComplete.
    /// </summary>
    public bool IsConfigured(AuthMethodSettings settings) => EntraConfiguration.FromSettings(settings).IsComplete;

    public bool ChecksAccountStatus => true;

    public AuthMethodDescriptor CreateDescriptor(AuthMethodSettings settings)
    {
        // A tenant id that does not parse leaves both the authority and the tenant string null; a
        // parsed one is written in the hyphenated "D" form.
        var tenantId = EntraConfiguration.ParseTenantId(settings.TenantId);
        return new AuthMethodDescriptor("Microsoft", SignInPath, InteractivePrompt,
            tenantId != null ? _entraInstance.GetAuthority(tenantId.Value) : null,
            string.IsNullOrWhiteSpace(settings.NativeClientId) ? null : settings.NativeClientId,
            tenantId?.ToString("D"));
    }

    /// <summary>
    /// Microsoft Entra account status is read from the directory on every check.
    /// </summary>
    public async Task<DirectoryAccountLookup> FindAsync(ServerUserAuthMethod method, CancellationToken cancellationToken)
    {
        // The stored external key is the lookup identifier; a 404 gives NotFound, while any other
        // failure propagates as an exception.
        var identifier = method.ExternalKey;
        var account = await FindByIdentifierAsync(identifier, cancellationToken).ConfigureAwait(false);
        return account is null
            ? DirectoryAccountLookup.NotFound(identifier)
            : DirectoryAccountLookup.Found(identifier, account);
    }

    /// <inheritdoc />
    public async Task<DirectoryAccountLookup> CheckAccountAsync(ServerUserAuthMethod method,
        CancellationToken cancellationToken)
    {
        // Identical to FindAsync, so every status check is a live Graph request with a fresh
        // token.
        var lookup = await FindAsync(method, cancellationToken).ConfigureAwait(false);
        return lookup;
    }

    public async Task<DirectoryAccountLookup[]> FindBulkAsync(IReadOnlyCollection<ServerUserAuthMethod> methods,
        CancellationToken cancellationToken)
    {
        // Materialized once because the methods are enumerated twice, for the keys and for the
        // results.
        var methodArray = methods.ToArray();
        // Duplicate keys are sent once, but the result still has one entry per input method in
        // input order, and duplicates share the same account.
        var externalKeys = methodArray.Select(a => a.ExternalKey).Distinct(StringComparer.Ordinal).ToArray();
        var accounts = new Dictionary<string, DirectoryAccount>(StringComparer.Ordinal);
        // Empty input returns before any token request, so no network call is made.
        if (externalKeys.Length == 0)
        {
            return [];
        }

        using var client = _httpClientFactory.CreateClient();
        // One token serves every chunk of the batch.
        var accessToken = await GetAccessTokenAsync(client, GetConfiguration(), cancellationToken).ConfigureAwait(false);
        foreach (var chunk in externalKeys.Chunk(MaximumBulkIds))
        {
            using var content = JsonContent.Create(new { ids = chunk, types = new[] { "user" } });
            // With allowNotFound false the reader never returns null, so the assertion only guards
            // that rule.
            using var document = (await ReadDirectoryAsync(client, accessToken, HttpMethod.Post,
                    $"directoryObjects/getByIds?$select={SelectedProperties}", content, false, cancellationToken)
                .ConfigureAwait(false)).MustNotBeNull();
            // Ids the directory does not know are simply absent from the value array and turn into
            // NotFound below.
            foreach (var user in document.RootElement.GetProperty("value").EnumerateArray())
            {
                var account = ToAccount(user);
                // Matching is ordinal, so an input key is found only when it equals a returned id
                // exactly.
                accounts[account.ExternalKey] = account;
            }
        }

        return methodArray
            .Select(a => accounts.TryGetValue(a.ExternalKey, out var account)
                ? DirectoryAccountLookup.Found(a.ExternalKey, account)
                : DirectoryAccountLookup.NotFound(a.ExternalKey))
            .ToArray();
    }


    public async Task<DirectoryAccount?> FindByIdentifierAsync(string identifier,
        CancellationToken cancellationToken)
    {
        // A blank identifier returns null without a request.
        var value = identifier.Trim();
        if (value.Length == 0)
            return null;
        // Keys starting with '$' use the quoted key form with single quotes doubled, others a
        // plain path segment; for example "$x'y" becomes users('%24x%27%27y').
        var userPath = value.StartsWith('$')
            ? $"users('{Uri.EscapeDataString(value.Replace("'", "''"))}')"
            : $"users/{Uri.EscapeDataString(value)}";
        // A 404 here yields a null document and so a null account.
        using var document = await ReadDirectoryAsync($"{userPath}?$select={SelectedProperties}", allowNotFound: true,
            cancellationToken).ConfigureAwait(false);
        return document is null ? null : ToAccount(document.RootElement);
    }

    public async Task<DirectoryAccount[]> SearchAsync(string query, CancellationToken cancellationToken)
    {
        // Sent as $top and also enforced locally with Take.
        const int MaxSearchResults = 10;
        var value = (query ?? "").Trim();
        // Fewer than two characters after trimming returns an empty array without a request.
        if (value.Length < 2)
            // Installations with tens of thousands of directory users must not be dumped whole.
            return [];
        // Single quotes are doubled for the OData string literal, so O'Neil becomes 'O''Neil'.
        var escaped = value.Replace("'", "''");
        var filter = $"startsWith(displayName,'{escaped}') or startsWith(userPrincipalName,'{escaped}') " +
                     $"or startsWith(mail,'{escaped}')";
        // The whole filter is escaped so its spaces and quotes survive in the query string.
        using var document = await ReadDirectoryAsync(
            $"users?$select={SelectedProperties}&$filter={Uri.EscapeDataString(filter)}&$top={MaxSearchResults}",
            allowNotFound: false, cancellationToken).ConfigureAwait(false);
        return document.MustNotBeNull().RootElement.GetProperty("value").EnumerateArray().Take(MaxSearchResults)
            .Select(ToAccount).ToArray();
    }

    /// <summary>
    /// Bounded locally by a short timeout, so that a timeout is not confused with
    /// caller cancellation.
    /// </summary>
    public async Task<EntraConnectionTestResult> TestConnectionAsync(EntraConfiguration configuration,
        CancellationToken cancellationToken)
    {
        // An incomplete configuration throws instead of producing a test result.
        if (!configuration.IsComplete)
            // The form checks this and shows a message; only a direct caller gets here.
            throw new ArgumentException("The Entra configuration is not complete.", nameof(configuration));

        // The linked token cancels on the caller's token or after ten seconds, and its
        // TimeoutToken tells the two apart in the catch below.
        using var linked = cancellationToken.CreateLinkedCancellationTokenSourceWithTimeout(ConnectionTestTimeout,
            _timeProvider);
        try
        {
            using var client = _httpClientFactory.CreateClient();
            // Uses the configuration passed in rather than the snapshot, so a configuration can be
            // tested without being the current setting.
            var accessToken = await GetAccessTokenAsync(client, configuration, linked.Token).ConfigureAwait(false);
            // One user is enough to prove the read permission.
            using var _ = await ReadDirectoryAsync(client, accessToken, HttpMethod.Get,
                $"users?$select={SelectedProperties}&$top=1", null, allowNotFound: false, linked.Token)
                .ConfigureAwait(false);
            // The returned user is discarded; only a successful read matters.
            return EntraConnectionTestResult.Ok;
        }
        catch (DirectoryReadException e)
        {
            return new EntraConnectionTestResult(e.SyncError, e.Message);
        }
        catch (HttpRequestException e)
        {
            // Transport failures are already converted in SendAsync, so this catches statuses
            // without a sync error, such as 429 from either endpoint.
            return new EntraConnectionTestResult(DirectorySyncErrors.Failed, e.Message);
        }
        catch (OperationCanceledException) when (linked.TimeoutToken.IsCancellationRequested)
        {
            // Because the linked token is already cancelled on timeout, SendAsync lets the
            // cancellation through and it lands here; a caller cancellation does not match the
            // filter and propagates.
            return new EntraConnectionTestResult(DirectorySyncErrors.Unreachable,
                $"No answer within {ConnectionTestTimeout.TotalSeconds:0} seconds.");
        }
        catch (JsonException e)
        {
            // Raised for a token response that is not JSON or lacks an access token, and for a
            // Graph body that is not JSON.
            return new EntraConnectionTestResult(DirectorySyncErrors.Failed, e.Message);
        }
    }

    /// <summary>
    /// Creates a client and requests a new token for each call, then performs a GET.
    /// </summary>
    private async Task<JsonDocument?> ReadDirectoryAsync(string relativeUrl, bool allowNotFound,
        CancellationToken cancellationToken)
    {
        using var client = _httpClientFactory.CreateClient();
        var accessToken = await GetAccessTokenAsync(client, GetConfiguration(), cancellationToken).ConfigureAwait(false);
        return await ReadDirectoryAsync(client, accessToken, HttpMethod.Get, relativeUrl, null,
            allowNotFound, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The snapshot is read on every call, so changed settings apply to the next lookup; an
    /// incomplete configuration throws InvalidOperationException.
    /// </summary>
    private EntraConfiguration GetConfiguration() =>
        _appSettings.GetSnapshot().GetEntraConfiguration() is { IsComplete: true } configuration
            ? configuration
            : throw new InvalidOperationException("Entra directory access is not configured.");

    private async Task<string> GetAccessTokenAsync(HttpClient client, EntraConfiguration configuration,
        CancellationToken cancellationToken)
    {
        var tenantId = configuration.TenantId ?? throw new InvalidOperationException("Entra directory access is not configured.");
        using var request = new HttpRequestMessage(HttpMethod.Post, _entraInstance.GetTokenEndpoint(tenantId));
        // The client-credentials grant with the .default scope asks for the application
        // permissions granted to the app registration.
        request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = configuration.ClientId,
            ["client_secret"] = configuration.ClientSecret,
            ["scope"] = "https://graph.microsoft.com/.default",
            ["grant_type"] = "client_credentials"
        });
        using var response = await SendAsync(client, request, cancellationToken).ConfigureAwait(false);
        // The status is mapped before the success check; for a success the mapped value is unused.
        await EnsureSuccessAsync(response, GetTokenSyncError(response.StatusCode), "The Microsoft Entra token endpoint",
                cancellationToken)
            .ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(content);
        // All four checks must hold, otherwise a JsonException is thrown; JsonDocument.Parse also
        // throws JsonException on a body that is not JSON.
        return document.RootElement.ValueKind == JsonValueKind.Object &&
               document.RootElement.TryGetProperty("access_token", out var accessToken) &&
               accessToken.ValueKind == JsonValueKind.String &&
               !string.IsNullOrEmpty(accessToken.GetString())
            ? accessToken.GetString().MustNotBeNull()
            : throw new JsonException("The Entra token response has no access token.");
    }

    private static async Task<JsonDocument?> ReadDirectoryAsync(HttpClient client, string accessToken, HttpMethod method,
        string relativeUrl, HttpContent? content, bool allowNotFound, CancellationToken cancellationToken)
    {
        // The relative URL, including its query string, is appended to the Graph v1.0 base.
        using var request = new HttpRequestMessage(method, $"https://graph.microsoft.com/v1.0/{relativeUrl}");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        request.Content = content;
        using var response = await SendAsync(client, request, cancellationToken).ConfigureAwait(false);
        // A 404 is accepted only when the caller allows it, and is checked before status mapping.
        if (allowNotFound && response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response, GetGraphSyncError(response.StatusCode), "Microsoft Graph",
            cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(text);
    }

    private static async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        try
        {
            return await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        // HttpRequestException covers connection failure and a bad TLS certificate alike;
        // a timed-out attempt cancels with TaskCanceledException while the caller's
        // token is still alive, which a deliberate cancellation does not look like.
        catch (HttpRequestException e)
        {
            // The message names the host that failed, either the token endpoint host or
            // graph.microsoft.com.
            throw new DirectoryReadException(DirectorySyncErrors.Unreachable,
                $"{request.RequestUri?.Host} could not be reached: {e.Message}", e);
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new DirectoryReadException(DirectorySyncErrors.Unreachable,
                $"{request.RequestUri?.Host} did not answer in time.", e);
        }
    }

    /// <summary>
    /// 408 and 5xx from the token endpoint mean it could not be reached; 429 is left
    /// as a plain HTTP error; any other 4xx means the directory cannot be read.
    /// </summary>
    private static string? GetTokenSyncError(HttpStatusCode statusCode)
    {
        // A 3xx answer also maps to null here and, since it is not a success, ends as an
        // HttpRequestException.
        if ((int)statusCode < 400)
            return null;
        // Traced: 400 gives Unreadable, 408 gives Unreachable, 429 gives null and 503 gives
        // Unreachable.
        if ((int)statusCode < 500)
            return statusCode switch
            {
                HttpStatusCode.RequestTimeout => DirectorySyncErrors.Unreachable,
                HttpStatusCode.TooManyRequests => null,
                _ => DirectorySyncErrors.Unreadable
            };
        return DirectorySyncErrors.Unreachable;
    }

    /// <summary>
    /// Only 401 and 403 from a directory read mean the directory cannot be read;
    /// 408 and 5xx mean it could not be reached; other 4xx are plain HTTP errors.
    /// </summary>
    private static string? GetGraphSyncError(HttpStatusCode statusCode)
    {
        // Traced: 401 and 403 give Unreadable, 404 gives null and so a plain HTTP error, 408 and
        // 502 give Unreachable.
        if ((int)statusCode < 500 && statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return DirectorySyncErrors.Unreadable;
        return (int)statusCode < 500 && statusCode != HttpStatusCode.RequestTimeout
            ? null
            : DirectorySyncErrors.Unreachable;
    }

    /// <summary>
    /// A failed answer becomes a DirectoryReadException when it has a sync error,
    /// and an HttpRequestException otherwise.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string? syncError, string source,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;
        // The reason comes from the JSON error text, then the reason phrase, then the bare status;
        // an empty 403 body with phrase Forbidden gives "Microsoft Graph answered 403: Forbidden".
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var reason = ReadErrorText(body) ?? NullIfBlank(response.ReasonPhrase) ?? $"HTTP {(int)response.StatusCode}";
        var message = $"{source} answered {(int)response.StatusCode}: {reason}";
        throw syncError is not null
            ? new DirectoryReadException(syncError, message)
            : new HttpRequestException(message, null, response.StatusCode);
    }

    /// <remarks>
    /// <para>The token endpoint is OAuth 2.0 and answers
    /// {error, error_description}; a Graph error is
    /// {error: {code, message}}.
    /// Only the human-readable part is returned, so the form never shows a raw
    /// JSON object to read.</para>
    ///
    /// <para>A body that is not JSON at all is handled by the caller as an unnamed error.</para>
    /// </remarks>
    private static string? ReadErrorText(string content)
    {
        try
        {
            // An empty or non-JSON body throws JsonException here and is caught below, returning
            // null.
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("error", out var error))
                return null;
            // In the object form, both parts give "code: message", and only one part gives that
            // part alone.
            if (error.ValueKind == JsonValueKind.Object)
            {
                var code = GetErrorString(error, "code");
                var message = GetErrorString(error, "message");
                return code is not null && message is not null
                    ? $"{code}: {message}"
                    : message ?? code;
            }

            // In the OAuth form, error_description is preferred over the bare error code.
            return GetErrorString(document.RootElement, "error_description") ?? GetErrorString(document.RootElement, "error");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing, non-string or blank value gives null, and a present value is trimmed.
    /// </summary>
    private static string? GetErrorString(JsonElement error, string name) =>
        error.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? NullIfBlank(value.GetString())
            : null;

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A missing property throws; a null id fails the assertion, a null userPrincipalName becomes
    /// "", mail and displayName may stay null, and the fifth argument is always null.
    /// </summary>
    private static DirectoryAccount ToAccount(JsonElement user) => new(
        user.GetProperty("id").GetString().MustNotBeNull(),
        user.GetProperty("userPrincipalName").GetString() ?? "",
        user.GetProperty("mail").GetString(),
        user.GetProperty("displayName").GetString(), null, DirectoryAccountVerdict.FromEnabled(ReadAccountEnabled(user)));

    /// <summary>
    /// A missing or non-boolean accountEnabled gives null, which is passed to FromEnabled as is.
    /// </summary>
    private static bool? ReadAccountEnabled(JsonElement user) =>
        user.TryGetProperty("accountEnabled", out var enabled)
            ? enabled.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null
            }
            : null;
}
