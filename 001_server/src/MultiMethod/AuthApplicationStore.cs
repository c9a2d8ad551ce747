/*
 * Adapts OpenIddict's application store contract to three injected database services. Application
 * rows are read and written through the application database, and deleting an application also
 * removes its authorizations and tokens. The collection getters and setters convert between the
 * AuthApplication entity and OpenIddict's immutable types: empty collections are stored as null,
 * and null reads back as empty. Redirect-URI lookups and listing load every application into
 * memory and filter or page there, while the arbitrary LINQ overloads throw NotSupportedException.
 * DBConcurrencyException from the database is rethrown as OpenIddict's ConcurrencyException.
 */
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using static OpenIddict.Abstractions.OpenIddictExceptions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthApplicationStore : IOpenIddictApplicationStore<AuthApplication> {
    private readonly AuthApplicationDatabase _applicationDatabase;
    private readonly AuthAuthorizationDatabase _authorizationDatabase;
    private readonly AuthTokenDatabase _tokenDatabase;

    /// <summary>
    /// Keeps the three database services as given, without checking them for null, so a missing
    /// registration surfaces only when a method first uses that service.
    /// </summary>
    public AuthApplicationStore(AuthApplicationDatabase applicationDatabase,
        AuthAuthorizationDatabase authorizationDatabase, AuthTokenDatabase tokenDatabase) {
        _applicationDatabase = applicationDatabase;
        _authorizationDatabase = authorizationDatabase;
        _tokenDatabase = tokenDatabase;
    }

    public async ValueTask<long> CountAsync(CancellationToken cancellationToken) => await
        _applicationDatabase.CountAsync(cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// All three arbitrary-query overloads (this one, GetAsync and the generic ListAsync) throw, so
    /// any OpenIddict manager path that relies on them fails instead of running a query.
    /// </summary>
    public ValueTask<long> CountAsync<TResult>(Func<IQueryable<AuthApplication>, IQueryable<TResult>> query,
        CancellationToken cancellationToken) =>
        throw new NotSupportedException("Arbitrary LINQ queries are not supported.");

    /// <summary>
    /// The database returns a separate entity, so the generated Id, Timestamp and UpdatedUtcTime
    /// are copied back onto the caller's instance; without this a later UpdateAsync or DeleteAsync
    /// on that same object would lack the stored values.
    /// </summary>
    public async ValueTask CreateAsync(AuthApplication application, CancellationToken cancellationToken) {
        var createdApplication = await _applicationDatabase
            .CreateAsync(application, cancellationToken)
            .ConfigureAwait(false);

        application.Id = createdApplication.Id;
        application.Timestamp = createdApplication.Timestamp;
        application.UpdatedUtcTime = createdApplication.UpdatedUtcTime;
    }

    public async ValueTask DeleteAsync(AuthApplication application, CancellationToken cancellationToken) {
        // The profiling scope is disposed when the method exits, so it covers the whole cascade
        // below, including the authorization and token cleanup.
        using var _ = Profiler.Task("AuthApplicationStore.Delete");
        // The Id is read before the row is deleted because the authorization and token cleanup
        // below keys on it.
        var applicationId = application.Id.MustNotBeNull();

        // The application row is deleted first, so a concurrency failure here leaves its
        // authorizations and tokens untouched.
        try {
            await _applicationDatabase
                .DeleteAsync(application, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (DBConcurrencyException e) {
            throw new OpenIddictExceptions.ConcurrencyException($"Application {applicationId} was not deleted because " +
                                           "it was concurrently modified or already removed.", e);
        }

        // Null is passed as the first filter and the application id as the second; the returned
        // ids feed both the authorization deletion and the token deletion.
        var authorizationIds = await _authorizationDatabase
            .FindIdsAsync(null, applicationId, cancellationToken)
            .ConfigureAwait(false);

        await _authorizationDatabase
            .DeleteByIdsAsync(authorizationIds, cancellationToken)
            .ConfigureAwait(false);

        // Receives the application id and the authorization ids just gathered, so this call must
        // run after the lookup above and is given the same id list.
        await _tokenDatabase
            .DeleteByApplicationIdAsync(applicationId, authorizationIds, cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask<AuthApplication?> FindByIdAsync(string identifier, CancellationToken cancellationToken) {
        // Null or empty identifiers throw ArgumentException before any database call is made.
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        var application = await _applicationDatabase
            .GetAsync(identifier, cancellationToken)
            .ConfigureAwait(false);

        return application;
    }

    public async ValueTask<AuthApplication?> FindByClientIdAsync(string identifier, CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        // Looks up by the OAuth client_id rather than the row Id, and returns the database result
        // unchanged, which may be null.
        var application = await _applicationDatabase
            .GetByClientIdAsync(identifier, cancellationToken)
            .ConfigureAwait(false);

        return application;
    }

    public IAsyncEnumerable<AuthApplication> FindByPostLogoutRedirectUriAsync(string uri,
        CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrEmpty(uri);

        // An application whose PostLogoutRedirectUris is null counts as no match because of the
        // null-coalescing false, and a URI matches only if the collection's Contains finds it.
        return FindMatchingAsync(a=>a.PostLogoutRedirectUris?.Contains(uri)??false, cancellationToken);
    }

    public IAsyncEnumerable<AuthApplication> FindByRedirectUriAsync(string uri,
        CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrEmpty(uri);

        return FindMatchingAsync(a=>a.RedirectUris?.Contains(uri)??false, cancellationToken);
    }

    public ValueTask<string?> GetApplicationTypeAsync(AuthApplication application, CancellationToken cancellationToken) =>
        new(application.ApplicationType);

    public ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<AuthApplication>, TState,
        IQueryable<TResult>> query, TState state, CancellationToken cancellationToken) =>
        throw new NotSupportedException("Arbitrary LINQ queries are not supported.");

    public ValueTask<string?> GetClientIdAsync(AuthApplication application, CancellationToken cancellationToken) =>
        new(application.ClientId);

    public ValueTask<string?> GetClientSecretAsync(AuthApplication application, CancellationToken cancellationToken) =>
        new(application.ClientSecret);

    public ValueTask<string?> GetClientTypeAsync(AuthApplication application, CancellationToken cancellationToken) =>
        new(application.ClientType);

    public ValueTask<string?> GetConsentTypeAsync(AuthApplication application, CancellationToken cancellationToken) {
        return new(application.ConsentType);
    }

    public ValueTask<string?> GetDisplayNameAsync(AuthApplication application, CancellationToken cancellationToken) {
        return new(application.DisplayName);
    }

    /// <summary>
    /// Display names are stored keyed by culture name and rebuilt into CultureInfo keys on each
    /// call. For example, the key "fr-FR" becomes CultureInfo.GetCultureInfo("fr-FR"), and a name
    /// the runtime does not recognise throws CultureNotFoundException.
    /// </summary>
    public ValueTask<ImmutableDictionary<CultureInfo, string>> GetDisplayNamesAsync(
        AuthApplication application,
        CancellationToken cancellationToken) {
        var names = application.DisplayNames;
        return new(names is { Count: > 0 }
            ? names.ToImmutableDictionary(pair => CultureInfo.GetCultureInfo(pair.Key), pair => pair.Value)
            : ImmutableDictionary.Create<CultureInfo, string>());
    }

    public ValueTask<string?> GetIdAsync(AuthApplication application, CancellationToken cancellationToken) {
        return new(application.Id);
    }

    /// <summary>
    /// The key set is kept as a JSON string and parsed on every call. A null or empty string yields
    /// null rather than an empty key set.
    /// </summary>
    public ValueTask<JsonWebKeySet?> GetJsonWebKeySetAsync(AuthApplication application,
        CancellationToken cancellationToken) {
        return new(string.IsNullOrEmpty(application.JsonWebKeySet)
            ? null
            : JsonWebKeySet.Create(application.JsonWebKeySet));
    }

    /// <summary>
    /// A null or empty stored list yields an empty, non-default ImmutableArray, so callers can
    /// enumerate it without checking IsDefault; the same rule holds for the other list getters
    /// below.
    /// </summary>
    public ValueTask<ImmutableArray<string>> GetPermissionsAsync(AuthApplication application,
        CancellationToken cancellationToken) {
        var permissions = application.Permissions;
        return new(permissions is { Count: > 0 }
            ? [..permissions]
            : []);
    }

    public ValueTask<ImmutableArray<string>>
        GetPostLogoutRedirectUrisAsync(AuthApplication application, CancellationToken cancellationToken) {
        var uris = application.PostLogoutRedirectUris;
        return new(uris is { Count: > 0 }
            ? [..uris]
            : []);
    }

    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(AuthApplication application,
        CancellationToken cancellationToken) {
        // Parsing and the empty case are left to AuthPropertiesHelper, which is paired with
        // WriteProperties in SetPropertiesAsync.
        var properties = AuthPropertiesHelper.ReadProperties(application.Properties);
        return new(properties);
    }

    public ValueTask<ImmutableArray<string>> GetRedirectUrisAsync(AuthApplication application,
        CancellationToken cancellationToken) {
        var uris = application.RedirectUris;
        return new(uris is { Count: > 0 }
            ? [..uris]
            : []);
    }

    public ValueTask<ImmutableArray<string>> GetRequirementsAsync(AuthApplication application,
        CancellationToken cancellationToken) {
        var requirements = application.Requirements;
        return new(requirements is { Count: > 0 }
            ? [..requirements]
            : []);
    }

    public ValueTask<ImmutableDictionary<string, string>> GetSettingsAsync(AuthApplication application,
        CancellationToken cancellationToken) {
        var settings = application.Settings;
        return new(settings is { Count: > 0 }
            ? settings.ToImmutableDictionary()
            : ImmutableDictionary.Create<string, string>());
    }

    /// <summary>
    /// Returns an unsaved entity with no Id; CreateAsync fills in the Id and timestamps when it is
    /// persisted.
    /// </summary>
    public ValueTask<AuthApplication> InstantiateAsync(CancellationToken cancellationToken) => new(new AuthApplication());

    /// <summary>
    /// Every application is loaded and then paged in memory, so cancellation is observed only
    /// during that load.
    /// </summary>
    public async IAsyncEnumerable<AuthApplication> ListAsync(int? count, int? offset,
        [EnumeratorCancellation] CancellationToken cancellationToken) {
        var applications = await _applicationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // Ordering uses the Id parsed as a long, so "9" sorts before "10", which plain string
        // order would reverse; a non-numeric Id makes long.Parse throw FormatException.
        IEnumerable<AuthApplication> applicationsPaged = applications
            .OrderBy(a => long.Parse(a.Id.MustNotBeNull()));

        // Offset is applied before count. For example, offset 20 with count 10 yields the 21st
        // through 30th applications in Id order, and a negative count from Take yields nothing.
        if (offset.HasValue)
            applicationsPaged = applicationsPaged.Skip(offset.Value);
        if (count.HasValue)
            applicationsPaged = applicationsPaged.Take(count.Value);

        foreach (var application in applicationsPaged) {
            yield return application;
        }
    }

    public IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<AuthApplication>, TState, IQueryable<TResult>> query,
        TState state, CancellationToken cancellationToken) =>
        throw new NotSupportedException("Arbitrary LINQ queries are not supported.");

    /// <summary>
    /// This and the other setters change only the in-memory entity; nothing is persisted until
    /// UpdateAsync or CreateAsync runs.
    /// </summary>
    public ValueTask SetApplicationTypeAsync(
        AuthApplication application,
        string? type,
        CancellationToken cancellationToken) {
        application.ApplicationType = type;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetClientIdAsync(
        AuthApplication application,
        string? identifier,
        CancellationToken cancellationToken) {
        application.ClientId = identifier;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetClientSecretAsync(
        AuthApplication application,
        string? secret,
        CancellationToken cancellationToken) {
        application.ClientSecret = secret;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetClientTypeAsync(
        AuthApplication application,
        string? type,
        CancellationToken cancellationToken) {
        application.ClientType = type;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetConsentTypeAsync(
        AuthApplication application,
        string? type,
        CancellationToken cancellationToken) {
        application.ConsentType = type;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetDisplayNameAsync(
        AuthApplication application,
        string? name,
        CancellationToken cancellationToken) {
        application.DisplayName = name;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetDisplayNamesAsync(
        AuthApplication application,
        ImmutableDictionary<CultureInfo, string> names,
        CancellationToken cancellationToken) {
        // Stores CultureInfo.Name as the key, which GetDisplayNamesAsync turns back into a
        // culture; an empty dictionary is stored as null so the getter returns an empty result.
        application.DisplayNames = names is { Count: > 0 }
            ? names.ToDictionary(x => x.Key.Name, x => x.Value)
            : null;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetJsonWebKeySetAsync(
        AuthApplication application,
        JsonWebKeySet? set,
        CancellationToken cancellationToken) {
        // Uses OpenIddict's serializer metadata for JsonWebKeySet, so the string can be read back
        // by JsonWebKeySet.Create in GetJsonWebKeySetAsync.
        application.JsonWebKeySet = set is null
            ? null
            : JsonSerializer.Serialize(set, OpenIddictSerializer.Default.JsonWebKeySet);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetPermissionsAsync(
        AuthApplication application,
        ImmutableArray<string> permissions,
        CancellationToken cancellationToken) {
        // IsDefaultOrEmpty also covers a default ImmutableArray, which would throw if spread; both
        // default and empty inputs clear the stored list to null. The other list setters follow
        // the same rule.
        application.Permissions = !permissions.IsDefaultOrEmpty
            ? [..permissions]
            : null;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetPostLogoutRedirectUrisAsync(AuthApplication application, ImmutableArray<string> uris,
        CancellationToken cancellationToken) {
        application.PostLogoutRedirectUris = !uris.IsDefaultOrEmpty
            ? [..uris]
            : null;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetPropertiesAsync(AuthApplication application, ImmutableDictionary<string, JsonElement> properties,
        CancellationToken cancellationToken) {
        application.Properties = AuthPropertiesHelper.WriteProperties(properties);
        return ValueTask.CompletedTask;
    }

    public ValueTask SetRedirectUrisAsync(AuthApplication application, ImmutableArray<string> uris,
        CancellationToken cancellationToken) {
        application.RedirectUris = !uris.IsDefaultOrEmpty
            ? [..uris]
            : null;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetRequirementsAsync(AuthApplication application, ImmutableArray<string> requirements,
        CancellationToken cancellationToken) {
        application.Requirements = !requirements.IsDefaultOrEmpty
            ? [..requirements]
            : null;
        return ValueTask.CompletedTask;
    }

    public ValueTask SetSettingsAsync(AuthApplication application, ImmutableDictionary<string, string> settings,
        CancellationToken cancellationToken) {
        // Copies into a new mutable dictionary, so the entity does not keep the caller's immutable
        // instance; an empty input is stored as null.
        application.Settings = settings is { Count: > 0 }
            ? settings.ToDictionary(pair => pair.Key, pair => pair.Value)
            : null;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Only Timestamp and UpdatedUtcTime are copied back, since the Id does not change on update; a
    /// stale instance causes DBConcurrencyException, which is surfaced as OpenIddict's
    /// ConcurrencyException.
    /// </summary>
    public async ValueTask UpdateAsync(AuthApplication application, CancellationToken cancellationToken) {
        AuthApplication updatedApplication;
        try {
            updatedApplication = await _applicationDatabase
                .UpdateAsync(application, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (DBConcurrencyException e) {
            throw new OpenIddictExceptions.ConcurrencyException($"Application {application.Id} was not updated because it was concurrently modified.", e);
        }

        application.Timestamp = updatedApplication.Timestamp;
        application.UpdatedUtcTime = updatedApplication.UpdatedUtcTime;
    }

    /// <summary>
    /// Shared by both redirect-URI lookups: every application is loaded, then the predicate filters
    /// in memory, so cost grows with the total number of applications and cancellation applies only
    /// to the load.
    /// </summary>
    private async IAsyncEnumerable<AuthApplication> FindMatchingAsync(Func<AuthApplication, bool> predicate,
        [EnumeratorCancellation] CancellationToken cancellationToken) {
        var applications = await _applicationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        foreach (var application in applications.Where(predicate)) {
            yield return application;
        }
    }
}
