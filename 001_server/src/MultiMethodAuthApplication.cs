using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Profiling;
using System.Runtime.InteropServices;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>OpenIddict application record. <see cref="ClientId"/> is the unique key.</summary>
public class AuthApplication
{
	/// <summary>Gets or sets the document identifier.</summary>
	public string? Id { get; set; }

	/// <summary>Gets or sets the OAuth client identifier.</summary>
	public string? ClientId { get; set; }

	/// <summary>Gets or sets the OpenIddict application type.</summary>
	public string? ApplicationType { get; set; }

	/// <summary>Gets or sets the client secret hash.</summary>
	public string? ClientSecret { get; set; }

	/// <summary>Gets or sets the OAuth client type.</summary>
	public string? ClientType { get; set; }

	/// <summary>Gets or sets the OAuth consent type.</summary>
	public string? ConsentType { get; set; }

	/// <summary>Gets or sets the display name.</summary>
	public string? DisplayName { get; set; }

	/// <summary>Gets or sets localized display names.</summary>
	public IReadOnlyDictionary<string, string>? DisplayNames { get; set; }

	/// <summary>Gets or sets the JSON web key set.</summary>
	public string? JsonWebKeySet { get; set; }

	/// <summary>Gets or sets allowed OpenIddict permissions.</summary>
	public IReadOnlyList<string>? Permissions { get; set; }

	/// <summary>Gets or sets allowed post-logout redirect URIs.</summary>
	public IReadOnlyList<string>? PostLogoutRedirectUris { get; set; }

	/// <summary>Gets or sets OpenIddict application properties.</summary>
	public string? Properties { get; set; }

	/// <summary>Gets or sets allowed redirect URIs.</summary>
	public IReadOnlyList<string>? RedirectUris { get; set; }

	/// <summary>Gets or sets required OpenIddict features.</summary>
	public IReadOnlyList<string>? Requirements { get; set; }

	/// <summary>Gets or sets application-specific settings.</summary>
	public IReadOnlyDictionary<string, string>? Settings { get; set; }

	/// <summary>Gets or sets the optimistic-concurrency timestamp.</summary>
	public RandomSequence? Timestamp { get; set; }

	/// <summary>Gets or sets the last update time in UTC.</summary>
	public DateTime UpdatedUtcTime { get; set; }

	/// <summary>Returns true for API clients, false for the user-facing OAuth client.</summary>
	public bool IsApiClient() => ClientId != "cyvetorclient";

	/// <summary>Returns true when <see cref="DisplayName"/> matches, case-insensitive.</summary>
	public bool HasName(string name) => string.Equals(DisplayName, name, StringComparison.OrdinalIgnoreCase);

	/// <summary>Returns a shallow copy; collection and dictionary properties are shared with the original.</summary>
	public AuthApplication Clone() => (AuthApplication)MemberwiseClone();
}

/// <summary>Cached document store for OAuth applications.</summary>
public class AuthApplicationDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory) : IDocumentDatabase
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory = documentDatabaseFactory;
	/// <summary>
	/// Assigned in Configure; every member that touches it fails until Configure has run.
	/// </summary>
	private DocumentDatabaseWithCaching<AuthApplication, string, AuthApplication> _documentDatabase = null!;
	/// <summary>
	/// Serializes create and update so the name check and the write act as one step; two concurrent
	/// saves with the same name cannot both pass the check.
	/// </summary>
	private readonly AsyncLock _saveLock = new();

	/// <summary>Returns the number of stored applications.</summary>
	public async Task<long> CountAsync(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("AuthApplicationDatabase.Count");
		// Counts by loading every application, so the cost grows with the number of applications.
		var all = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		return all.Length;
	}

	/// <summary>Returns all applications by clone. Cloned so callers can't mutate the shared cached instances.</summary>
	public async Task<IReadOnlyList<AuthApplication>> GetAllAsync(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("AuthApplicationDatabase.GetAll");
		var all = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// Cloned so that changes made by callers never reach the cached instances.
		return all.Select(a => a.Clone()).ToArray();
	}

	/// <summary>Returns all application ids without cloning each application.</summary>
	public async Task<HashSet<string>> GetIdsAsync(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("AuthApplicationDatabase.GetIds");
		var all = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// Stored applications always carry an Id; MustNotBeNull throws if one does not.
		return all.Select(a => a.Id.MustNotBeNull()).ToHashSet();
	}

	/// <summary>Returns the application with the given Id (GUID) by clone. Null if missing.</summary>
	public async Task<AuthApplication?> GetAsync(string id, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("AuthApplicationDatabase.Get");
		// A missing id yields null rather than an exception.
		var application = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);
		return application?.Clone();
	}

	/// <summary>Returns the application with the given ClientId by clone. Null if no match.</summary>
	public async Task<AuthApplication?> GetByClientIdAsync(string clientId, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("AuthApplicationDatabase.GetByClientId");
		var all = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// SingleOrDefault throws if two stored applications share a ClientId; because ClientId is
		// the computed key, one match at most is expected.
		return all.SingleOrDefault(a => a.ClientId == clientId)?.Clone();
	}

	/// <summary>Creates a new application; enforces DisplayName uniqueness for API clients.</summary>
	public async Task<AuthApplication> CreateAsync(AuthApplication application, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("AuthApplicationDatabase.Create");
		using var saveLock = await _saveLock.LockAsync(cancellationToken).ConfigureAwait(false);

		await AssertNameIsFreeAsync(application, cancellationToken).ConfigureAwait(false);
		// A clone is written because stored documents get their Id, Timestamp and UpdatedUtcTime
		// set, and the caller's object must stay unchanged; the returned clone carries those
		// values.
		var result = await _documentDatabase.CreateAsync(application.Clone(), cancellationToken).ConfigureAwait(false);
		return result.Clone();
	}

	/// <summary>Updates the application with optimistic concurrency; enforces DisplayName uniqueness for API clients.</summary>
	public async Task<AuthApplication> UpdateAsync(AuthApplication application, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("AuthApplicationDatabase.Update");
		using var saveLock = await _saveLock.LockAsync(cancellationToken).ConfigureAwait(false);

		await AssertNameIsFreeAsync(application, cancellationToken).ConfigureAwait(false);
		var result = await _documentDatabase.UpdateAsync(application.Clone(), cancellationToken).ConfigureAwait(false);
		return result.Clone();
	}

	/// <summary>Deletes the application. Throws if Timestamp is null.</summary>
	public async Task DeleteAsync(AuthApplication application, CancellationToken cancellationToken)
	{
		// Checked before the delete starts, so deleting without a timestamp fails at once.
		application.Timestamp.MustNotBeNull();
		using var _ = Profiler.Task("AuthApplicationDatabase.Delete");
		await _documentDatabase.DeleteAsync(application.Clone(), cancellationToken).ConfigureAwait(false);
	}

	private async Task AssertNameIsFreeAsync(AuthApplication application, CancellationToken cancellationToken)
	{
		// The user-facing client and applications without a display name skip the uniqueness
		// check.
		if (!application.IsApiClient() || application.DisplayName == null) return;

		AuthApplication[] all = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

		// Entries with the same ClientId are skipped so an update that keeps its name does not
		// collide with itself; names compare case-insensitively, so "Reports" and "reports" clash.
		if (all.Any(a => a.ClientId != application.ClientId && a.HasName(application.DisplayName)))
		{
			throw new ArgumentValidationException($"The name '{application.DisplayName}' is already in use.");
		}
	}

	void IDocumentDatabase.Configure()
	{
		var config = DocumentConfiguration.Create<AuthApplication>()
			.SetDocumentType("AuthApplication")
			.SetId(d => d.Id)
			.SetComputedKey(d => d.ClientId)
			.SetComputedTimestamp(d => d.Timestamp?.Format(), t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
			.DoNotSerialize(d => d.Timestamp)
			.SetUpdatedUtcTime(d => d.UpdatedUtcTime)
			.SetUpdateDocumentMetadata((d, dm) =>
			{
				// Copies the stored Id, Timestamp and update time back onto the document, which is
				// what the returned clone exposes.
				d.Id = dm.Id;
				d.Timestamp = RandomSequence.Parse(dm.Timestamp);
				d.UpdatedUtcTime = dm.UpdatedUtcTime;
				return d;
			});

		var cachingConfiguration = DocumentDatabaseWithCachingConfiguration.Create<AuthApplication, string, AuthApplication>(
			config,
			d => d,
			id => id,
			e => e,
			id => id,
			e => e.Id.MustNotBeNull(),
			e => e.Timestamp.MustNotBeNull(),
			e => e.UpdatedUtcTime,
			TimeSpan.FromMinutes(5));

		_documentDatabase = _documentDatabaseFactory.Create(cachingConfiguration);
	}
}

/// <summary>OpenIddict application manager that adds the shared client permissions to each application's own.</summary>
public class AuthApplicationManager(
	OpenIddict.Abstractions.IOpenIddictApplicationCache<AuthApplication> cache,
	Microsoft.Extensions.Logging.ILogger<OpenIddict.Core.OpenIddictApplicationManager<AuthApplication>> logger,
	Microsoft.Extensions.Options.IOptionsMonitor<OpenIddict.Core.OpenIddictCoreOptions> options,
	OpenIddict.Abstractions.IOpenIddictApplicationStore<AuthApplication> store,
	IEnumerable<TokenGrantDescriptor> grants) : OpenIddict.Core.OpenIddictApplicationManager<AuthApplication>(cache, logger, options, store)
{
	/// <summary>
	/// Computed once from the registered grants and shared by every application.
	/// </summary>
	private readonly IReadOnlyList<string> _sharedPermissions = MultiMethodClientPermissions.Create(grants);

	public override async ValueTask<System.Collections.Immutable.ImmutableArray<string>> GetPermissionsAsync(
		AuthApplication application,
		CancellationToken cancellationToken = default)
	{
		var permissions = await base.GetPermissionsAsync(application, cancellationToken).ConfigureAwait(false);
		// Shared permissions come first and duplicates are dropped by ordinal comparison; shared
		// [a, b] plus own [b, c] gives [a, b, c]. The array is wrapped without being copied.
		return ImmutableCollectionsMarshal.AsImmutableArray(_sharedPermissions.Union(permissions, StringComparer.Ordinal).ToArray());
	}
}
