/*
 * Builds, per settings snapshot, the host-supported sign-in methods, the subset offered to users,
 * their descriptors, the default method and the default sign-in path, and answers every public
 * query from that one computed result. Providers are sorted once at construction, so every derived
 * list keeps that order. GetComputed keeps the result for the last non-writer snapshot and
 * recomputes when a different snapshot object arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthMethodRegistry
{
	private readonly IReadOnlyList<IAuthMethodProvider> _providers;

	private CachedMethods? _cache;

	public AuthMethodRegistry(IEnumerable<IAuthMethodProvider> providers)
	{
		_providers = providers.OrderByPriority(a => a.MethodType).ToList();
	}

	public IAuthMethodProvider? FindProvider(string methodType)
	{
		return _providers.FirstOrDefault(a => a.MethodType == methodType);
	}

	public IReadOnlyList<AuthMethod> GetSupportedMethods(IGlobalAppSettingsSnapshot snapshot)
	{
		return GetComputed(snapshot).Supported;
	}

	public IReadOnlyList<AuthMethod> GetOfferedMethods(IGlobalAppSettingsSnapshot snapshot)
	{
		return GetComputed(snapshot).Offered;
	}

	public IReadOnlyList<OfferedAuthMethodDescriptor> GetOfferedMethodDescriptors(IGlobalAppSettingsSnapshot snapshot)
	{
		return GetComputed(snapshot).Entries;
	}

	public bool IsOffered(string methodType, IGlobalAppSettingsSnapshot snapshot)
	{
		return GetComputed(snapshot).OfferedTypes.Contains(methodType);
	}

	public bool IsConfigured(string methodType, IGlobalAppSettingsSnapshot snapshot)
	{
		return GetComputed(snapshot).Supported.Any(a => a.Type == methodType && a.IsConfigured);
	}

	public IReadOnlyList<string> GetDirectoryMethodTypes()
	{
		// Reads no settings: a type is listed purely by host support and by the provider
		// implementing the directory interface.
		return _providers.Where(a => a.IsSupportedByHost).OfType<IDirectoryAuthMethodProvider>().Select(a => a.MethodType).ToArray();
	}

	public IReadOnlyList<string> GetSyncableMethodTypes(IGlobalAppSettingsSnapshot snapshot)
	{
		// Keeps the directory types whose provider's IsConfigured check accepts the current
		// settings; the enabled flag is not consulted.
		return GetDirectoryMethodTypes().Where(a => IsConfigured(a, snapshot)).ToArray();
	}

	public string? GetDefaultMethodType(IGlobalAppSettingsSnapshot snapshot)
	{
		return GetComputed(snapshot).DefaultType;
	}

	public string? GetConfiguredDefaultMethodType(IGlobalAppSettingsSnapshot snapshot)
	{
		return GetComputed(snapshot).ConfiguredDefaultType;
	}

	public IEnumerable<ServerUserAuthMethod> OrderUserMethods(IEnumerable<ServerUserAuthMethod> methods, IGlobalAppSettingsSnapshot snapshot)
	{
		return methods.OrderByPriority(GetDefaultMethodType(snapshot));
	}

	public string? GetDefaultSignInPath(IGlobalAppSettingsSnapshot snapshot)
	{
		return GetComputed(snapshot).DefaultSignInPath;
	}

	public AuthMethodsResource GetDiscoveryResource(IGlobalAppSettingsSnapshot snapshot)
	{
		ComputedMethods computed = GetComputed(snapshot);
		AuthMethodResource[] methods = computed.Entries
			.Select(a => new AuthMethodResource(a.Type, a.Descriptor.Name, a.Descriptor.Authority, a.Descriptor.TenantId, a.Descriptor.NativeClientId))
			.ToArray();

		return new AuthMethodsResource(methods, computed.DefaultType);
	}

	private sealed record CachedMethods(IGlobalAppSettingsSnapshot Snapshot, ComputedMethods Computed);

	private sealed record ComputedMethods(
		IReadOnlyList<AuthMethod> Supported,
		IReadOnlyList<AuthMethod> Offered,
		IReadOnlySet<string> OfferedTypes,
		IReadOnlyList<OfferedAuthMethodDescriptor> Entries,
		string? ConfiguredDefaultType,
		string? DefaultType,
		string? DefaultSignInPath);

	private ComputedMethods GetComputed(IGlobalAppSettingsSnapshot snapshot)
	{
		// Snapshots that are also writers bypass the cache and are recomputed on every call.
		if (snapshot is IGlobalAppSettingsWriter)
		{
			return Compute(snapshot);
		}

		CachedMethods? cached = _cache;
		// Comparison is by reference through the interface, so an equal but distinct snapshot
		// object still triggers a recompute; snapshot and result share one record so they stay
		// paired.
		if (cached?.Snapshot != snapshot)
		{
			cached = new CachedMethods(snapshot, Compute(snapshot));
			_cache = cached;
		}

		return cached.Computed;
	}

	private ComputedMethods Compute(IGlobalAppSettingsSnapshot snapshot)
	{
		IReadOnlyDictionary<string, AuthMethodSettings> methodSettings = snapshot.GetAuthenticationMethods();
		var providers = _providers.Where(a => a.IsSupportedByHost)
			.Select(a =>
			{
				// A method with no stored settings gets defaults: enabled falls back to the
				// provider's IsEnabledByDefault, auto-create defaults to true but only for
				// directory-backed methods, and link-by-email defaults to false and also needs the
				// provider to allow it.
				AuthMethodSettings settings = methodSettings.GetValueOrDefault(a.MethodType) ?? new AuthMethodSettings();
				var authMethod = new AuthMethod(
					a.MethodType,
					settings.Enabled ?? a.IsEnabledByDefault,
					a.IsConfigured(settings),
					a.IsDirectoryBacked,
					a.IsDirectoryBacked && settings.AutoCreateUsers.GetValueOrDefault(true),
					a.CanLinkByEmail && settings.LinkByEmail.GetValueOrDefault());
				return (Provider: a, Settings: settings, Method: authMethod);
			})
			.ToArray();
		var offeredProviders = providers.Where(a => a.Method.IsOffered).ToArray();
		// Matched case-insensitively against all providers, including ones the host doesn't
		// support, and returned in the provider's own spelling: a stored "local" with a provider
		// type "Local" yields "Local"; no match yields null.
		string? configuredDefaultType = snapshot.GetConfiguredDefaultAuthMethodValue() is { } configuredDefaultMethod
			? _providers.Select(a => a.MethodType).FirstOrDefault(a => string.Equals(a, configuredDefaultMethod, StringComparison.OrdinalIgnoreCase))
			: null;
		// A single offered method always becomes the default; otherwise the configured default
		// counts only if it is offered. With A and B offered and B configured, the default is B;
		// with C configured but not offered, it is null.
		string? defaultType = offeredProviders.Length == 1 ? offeredProviders[0].Method.Type : offeredProviders.Any(a => a.Method.Type == configuredDefaultType) ? configuredDefaultType : null;
		IReadOnlyList<OfferedAuthMethodDescriptor> entries =
			offeredProviders
				.Select(a => new OfferedAuthMethodDescriptor(a.Provider.MethodType, a.Provider.CreateDescriptor(a.Settings)))
				.ToArray().AsReadOnly();

		return new ComputedMethods(
			providers.Select(a => a.Method).ToArray().AsReadOnly(),
			offeredProviders.Select(a => a.Method).ToArray().AsReadOnly(),
			offeredProviders.Select(a => a.Method.Type).ToHashSet(),
			entries,
			configuredDefaultType,
			defaultType,
			defaultType is not null ? entries.Single(a => a.Type == defaultType).Descriptor.SignInPath : null);
	}
}
