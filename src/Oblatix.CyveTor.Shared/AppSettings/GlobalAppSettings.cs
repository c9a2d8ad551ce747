using System.Collections.Immutable;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The application's settings, from sources in the order they are added: a later source wins over an earlier one,
/// and within that a narrower scope (e.g. a user's) over the global one.
/// </summary>
public class GlobalAppSettings
{
    private ImmutableList<IDynamicSettingsSource> _sources = ImmutableList<IDynamicSettingsSource>.Empty;

    /// <summary>
    /// Gives the scopes of the current context, used by <see cref="GetSnapshot()"/>.
    /// </summary>
    public ISettingsScopesAccessor? ScopesAccessor { get; set; }

    /// <summary>
    /// The default values, against which an update tells whether a value is the default.
    /// </summary>
    public DynamicSettings Defaults { get; set; } = new();

    public void AddReadOnlySource(IDynamicSettingsSource source) =>
        ImmutableInterlocked.Update(ref _sources, sources => sources.Add(source));

    public IGlobalAppSettingsSnapshot GetSnapshot() => CreateSnapshot(ScopesAccessor?.Scopes);

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => CreateSnapshot(null);

    private GlobalAppSettingsSnapshot CreateSnapshot(SettingsScope[]? scopes)
    {
        var values = new JObject();
        var sources = _sources;
        foreach (var scope in new[] { SettingsScope.Global }.Concat((scopes ?? []).Where(s => s != SettingsScope.Global)))
        {
            foreach (var source in sources)
            {
                source.GetSettings(scope)?.MergeInto(values);
            }
        }

        return new GlobalAppSettingsSnapshot(values);
    }
}
