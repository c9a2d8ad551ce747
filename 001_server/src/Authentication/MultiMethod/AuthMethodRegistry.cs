using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthMethodRegistry
{
    private readonly IReadOnlyList<IAuthMethodProvider> _providers;
    private CachedMethods? _cache;

    public AuthMethodRegistry(IEnumerable<IAuthMethodProvider> providers)
    {
        // Sorted once here; this order decides which provider FindProvider returns for a repeated
        // method type, and it carries into every list that Compute builds.
        _providers = providers.OrderByPriority(p => p.MethodType).ToList();
    }

    /// <summary>
    /// Resolves a provider by method type regardless of host support; callers must gate on
    /// <see cref="IAuthMethodProvider.IsSupportedByHost"/> where appropriate.
    /// </summary>
    public IAuthMethodProvider? FindProvider(string methodType)
    {
        return _providers.FirstOrDefault(p => p.MethodType == methodType);
    }

    /// <summary>
    /// Host-supported methods with effective settings; may differ from
    /// <see cref="GetOfferedMethods"/> when settings are half-configured.
    /// </summary>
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
        // False for unknown or host-unsupported types, because Supported holds only host-supported
        // methods. Enabled is not checked.
        return GetComputed(snapshot).Supported.Any(m => m.Type == methodType && m.IsConfigured);
    }

    /// <summary>
    /// Method types of the host-supported directory-backed providers.
    /// </summary>
    public IReadOnlyList<string> GetDirectoryMethodTypes()
    {
        return _providers
            .Where(p => p.IsSupportedByHost)
            .OfType<IDirectoryAuthMethodProvider>()
            .Select(p => p.MethodType)
            .ToArray();
    }

    /// <summary>
    /// Configured directory methods that can refresh users during sync.
    /// </summary>
    public IReadOnlyList<string> GetSyncableMethodTypes(IGlobalAppSettingsSnapshot snapshot)
    {
        // Requires configured but not enabled, so a disabled directory method can still be synced.
        return GetDirectoryMethodTypes()
            .Where(methodType => IsConfigured(methodType, snapshot))
            .ToArray();
    }

    /// <summary>
    /// The only offered method; else the configured default if it is offered; else null (user must
    /// choose).
    /// </summary>
    public string? GetDefaultMethodType(IGlobalAppSettingsSnapshot snapshot)
    {
        return GetComputed(snapshot).DefaultType;
    }

    /// <summary>Configured default method type (even if not offered); distinguishes fall-through from resolution failure.</summary>
    public string? GetConfiguredDefaultMethodType(IGlobalAppSettingsSnapshot snapshot)
    {
        return GetComputed(snapshot).ConfiguredDefaultType;
    }

    /// <summary>
    /// Orders user methods with the resolved default first.
    /// </summary>
    public IEnumerable<ServerUserAuthMethod> OrderUserMethods(IEnumerable<ServerUserAuthMethod> methods, IGlobalAppSettingsSnapshot snapshot)
    {
        // When there is no resolved default, the default passed here is null.
        return methods.OrderByPriority(GetDefaultMethodType(snapshot));
    }

    /// <summary>
    /// Sign-in path of the default method; null when there is no default.
    /// </summary>
    public string? GetDefaultSignInPath(IGlobalAppSettingsSnapshot snapshot)
    {
        return GetComputed(snapshot).DefaultSignInPath;
    }

    public AuthMethodsResource GetDiscoveryResource(IGlobalAppSettingsSnapshot snapshot)
    {
        var computed = GetComputed(snapshot);
        var methods = computed.Entries
            .Select(e => new AuthMethodResource(e.Type, e.Descriptor.Name, e.Descriptor.Authority, e.Descriptor.TenantId, e.Descriptor.NativeClientId))
            .ToArray();
        return new AuthMethodsResource(methods, computed.DefaultType);
    }

    private ComputedMethods GetComputed(IGlobalAppSettingsSnapshot snapshot)
    {
        if (snapshot is IGlobalAppSettingsWriter)
        {
            // Writer snapshots may hold unsaved changes, so their result is never cached.
            return Compute(snapshot);
        }
        
        // Read the field once so the snapshot check and the returned result come from the same
        // record. Concurrent callers may each compute and overwrite it; the last write wins.
        // Matching is by reference, so a new snapshot instance with equal values still recomputes.
        var cache = _cache;
        if (!ReferenceEquals(cache?.Snapshot, snapshot))
        {
            cache = new CachedMethods(snapshot, Compute(snapshot));
            _cache = cache;
        }
        
        return cache.Computed;
    }

    private ComputedMethods Compute(IGlobalAppSettingsSnapshot snapshot)
    {
        var nodes = snapshot.GetAuthenticationMethods();

        var methods = _providers
            .Where(p => p.IsSupportedByHost)
            .Select(p =>
            {
                // A method with no settings node behaves as if every setting were unset.
                var node = nodes.GetValueOrDefault(p.MethodType) ?? new AuthMethodSettings();
                bool enabled = node.Enabled ?? p.IsEnabledByDefault;
                bool configured = p.IsConfigured(node);
                bool directoryBacked = p.IsDirectoryBacked;
                // Auto-create is on by default only for directory-backed providers and always off
                // otherwise. Link-by-email is off unless both the provider allows it and the
                // setting turns it on.
                bool autoCreateUsers = p.IsDirectoryBacked && (node.AutoCreateUsers ?? true);
                bool linkByEmail = p.CanLinkByEmail && (node.LinkByEmail ?? false);
                var method = new AuthMethod(p.MethodType, enabled, configured, directoryBacked, autoCreateUsers, linkByEmail);
                return (Provider: p, Node: node, Method: method);
            })
            .ToArray();

        var offeredMethods = methods.Where(m => m.Method.IsOffered).ToArray();
        string? configuredDefaultValue = snapshot.GetConfiguredDefaultAuthMethodValue();
        // Matched case-insensitively against every provider, including ones the host does not
        // support, and returned in the provider's own spelling. The ordinal comparisons further
        // down therefore still match.
        string? configuredDefaultType = _providers
                                         .Select(p => p.MethodType)
                                         .FirstOrDefault(t => string.Equals(t, configuredDefaultValue, StringComparison.OrdinalIgnoreCase));
        // A single offered method becomes the default even when another method is configured as
        // the default.
        string? defaultType = offeredMethods.Length == 1
            ? offeredMethods[0].Method.Type
            : offeredMethods.Any(m => m.Method.Type == configuredDefaultType)
                ? configuredDefaultType
                : null;
        // Descriptors are created only for offered methods.
        var entries = Array.AsReadOnly(
            offeredMethods.Select(m => new OfferedAuthMethodDescriptor(m.Provider.MethodType, m.Provider.CreateDescriptor(m.Node))).ToArray());
        return new ComputedMethods(
            Array.AsReadOnly(methods.Select(m => m.Method).ToArray()),
            Array.AsReadOnly(offeredMethods.Select(m => m.Method).ToArray()),
            offeredMethods.Select(m => m.Method.Type).ToHashSet(),
            entries,
            configuredDefaultType,
            defaultType,
            defaultType == null
                ? null
                : entries.Single(e => e.Type == defaultType).Descriptor.SignInPath);
    }

    // Last computed result, kept for the snapshot instance it was computed from.
    private sealed record CachedMethods(IGlobalAppSettingsSnapshot Snapshot, ComputedMethods Computed);

    // Host-supported methods with effective settings and the subset that is offered.
    private sealed record ComputedMethods(
        IReadOnlyList<AuthMethod> Supported,
        IReadOnlyList<AuthMethod> Offered,
        IReadOnlySet<string> OfferedTypes,
        IReadOnlyList<OfferedAuthMethodDescriptor> Entries,
        string? ConfiguredDefaultType,
        string? DefaultType,
        string? DefaultSignInPath);
}

public static class AuthMethodRegistryExtensions
{
    /// <summary>
    /// Resolves the directory provider behind 'methodType'; throws if none exists or it is not directory-based.
    /// </summary>
    public static IDirectoryAuthMethodProvider GetDirectoryProvider(this AuthMethodRegistry authMethodRegistry, string methodType)
    {
        // FindProvider ignores host support, so this also returns a directory provider that the
        // host does not support.
        return authMethodRegistry.FindProvider(methodType) as IDirectoryAuthMethodProvider
               ?? throw new InvalidOperationException($"Directory lookup is not available for the '{methodType}' sign-in method.");
    }
}
