/*
 * Resolves view properties for timelines and their environments from lists of rules, each a match
 * predicate paired with properties. Lookups go through a cache whose entries last at most one day.
 * On a miss, the rules are scanned under a lock in registration order, and the first match is
 * used, or Default when none match. Registering a rule clears that kind's cache. The extension
 * method fills both lists with the server's built-in rules.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines.ViewProperties;

public class TimelineViewPropertiesRegistry : ITimelineViewPropertiesReader, ITimelineViewPropertiesRegistry
{
    private readonly LruCache<TimelineViewPropertiesKey, TimelineViewProperties>
        _timelineCache = new(maxAge: TimeSpan.FromDays(1));

    private readonly object _timelineSyncRoot = new();

    /// <summary>
    /// Rules are kept in insertion order, and an earlier rule takes precedence over a later one for
    /// the same key.
    /// </summary>
    private readonly List<(Func<TimelineViewPropertiesKey, bool> IsMatch, TimelineViewProperties Properties)>
        _timelineViewProperties = [];

    /// <summary>
    /// Environment lookups use their own cache, lock and rule list, so both kinds are registered
    /// and resolved independently.
    /// </summary>
    private readonly LruCache<TimelineViewPropertiesKey, EnvironmentViewProperties>
        _environmentCache = new(maxAge: TimeSpan.FromDays(1));

    private readonly object _environmentSyncRoot = new();

    private readonly
        List<(Func<TimelineViewPropertiesKey, bool> IsMatch, EnvironmentViewProperties Properties)>
        _environmentViewProperties = [];


    public void RegisterTimelineViewProperties(
        Func<TimelineViewPropertiesKey, bool> isMatch,
        TimelineViewProperties properties)
    {
        lock (_timelineSyncRoot)
        {
            _timelineViewProperties.Add((isMatch, properties));
            // Clearing drops results computed before this rule existed, such as a cached Default
            // for a key the new rule now matches.
            _timelineCache.Clear();
        }
    }

    public TimelineViewProperties GetTimelineViewProperties(TimelineViewPropertiesKey key)
    {
        // The lock is taken only inside the factory, so a cache hit does not wait on registration.
        return _timelineCache.GetOrAdd(key, CreateTimelineViewProperties);
    }

    public void RegisterEnvironmentViewProperties(Func<TimelineViewPropertiesKey, bool> isMatch,
        EnvironmentViewProperties properties)
    {
        lock (_environmentSyncRoot)
        {
            _environmentViewProperties.Add((isMatch, properties));
            _environmentCache.Clear();
        }
    }

    public EnvironmentViewProperties GetEnvironmentViewProperties(TimelineViewPropertiesKey key)
    {
        return _environmentCache.GetOrAdd(key, CreateEnvironmentViewProperties);
    }

    private TimelineViewProperties CreateTimelineViewProperties(TimelineViewPropertiesKey key)
    {
        lock (_timelineSyncRoot)
        {
            // Select is lazy, so FirstOrDefault stops calling predicates at the first matching
            // rule. Rules that do not match yield null and are skipped.
            return _timelineViewProperties.Select(p =>
                    {
                        if (!p.IsMatch(key))
                        {
                            return null;
                        }

                        return p.Properties;
                    })
                       .FirstOrDefault(p => p != null) ??
                   TimelineViewProperties.Default;
        }
    }

    private EnvironmentViewProperties CreateEnvironmentViewProperties(TimelineViewPropertiesKey key)
    {
        lock (_environmentSyncRoot)
        {
            // Same first-match scan as for timelines, falling back to a Default with no name key,
            // no editor properties and no display order.
            return _environmentViewProperties.Select(p =>
                    {
                        if (!p.IsMatch(key))
                        {
                            return null;
                        }

                        return p.Properties;
                    })
                       .FirstOrDefault(p => p != null) ??
                   EnvironmentViewProperties.Default;
        }
    }
}

public static class TimelineViewPropertiesRegistryExtensions
{
    public static void RegisterTimelineProperties(this ITimelineViewPropertiesRegistry registry,
        IGlobalAppSettingsSnapshot snapshot)
    {
        // The snapshot's environment id is captured in the Tag and AutoTag predicates, so those
        // two rules only match keys from this environment.
        var deviceInfo = snapshot.GetEnvironment();
        // One instance is shared by all four environment rules: display order 1, with editor
        // properties built from that environment id.
        var environmentProperties = new EnvironmentViewProperties("CyveTor/Server",
            new EnvironmentEditorProperties(deviceInfo.EnvironmentId, false), 1);
        registry.RegisterEnvironmentViewProperties(
            key => key.TimelineType == ChangeLogSchemas.Tag.Type.Name &&
                   key.EnvironmentId == deviceInfo.EnvironmentId, environmentProperties);
        registry.RegisterEnvironmentViewProperties(
            key => key.TimelineType == ChangeLogSchemas.AutoTag.Type.Name &&
                   key.EnvironmentId == deviceInfo.EnvironmentId, environmentProperties);
        // Productivity and Categories match on type alone, whatever the environment id. For
        // example, a Tag key from another environment gets Default, while a Productivity key from
        // any environment gets these properties.
        registry.RegisterEnvironmentViewProperties(
            key => key.TimelineType == "CyveTor/Productivity", environmentProperties);
        registry.RegisterEnvironmentViewProperties(
            key => key.TimelineType == "CyveTor/Categories", environmentProperties);

        // Display orders run from 1 to 7: Tag, AutoTag, Productivity, Categories, ComputerUsage,
        // Application, Document. Any other type resolves to Default with a null order.
        registry.RegisterTimelineViewProperties(key => key.TimelineType == ChangeLogSchemas.Tag.Type.Name,
            new TimelineViewProperties(1));
        registry.RegisterTimelineViewProperties(key => key.TimelineType == ChangeLogSchemas.AutoTag.Type.Name,
            new TimelineViewProperties(2));
        registry.RegisterTimelineViewProperties(key => key.TimelineType == "CyveTor/Productivity",
            new TimelineViewProperties(3));
        registry.RegisterTimelineViewProperties(key => key.TimelineType == "CyveTor/Categories",
            new TimelineViewProperties(4));
        registry.RegisterTimelineViewProperties(key => key.TimelineType == ChangeLogSchemas.ComputerUsage.Type.Name,
            new TimelineViewProperties(5));
        registry.RegisterTimelineViewProperties(key => key.TimelineType == ChangeLogSchemas.Application.Type.Name,
            new TimelineViewProperties(6));
        registry.RegisterTimelineViewProperties(key => key.TimelineType == ChangeLogSchemas.Document.Type.Name,
            new TimelineViewProperties(7));
    }
}
