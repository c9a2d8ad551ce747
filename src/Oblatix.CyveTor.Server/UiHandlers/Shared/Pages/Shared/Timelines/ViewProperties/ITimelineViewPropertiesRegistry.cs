namespace Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines.ViewProperties;

/// <summary>
/// Takes how timelines and environments that match a test show in the timeline views; the first match applies.
/// </summary>
public interface ITimelineViewPropertiesRegistry
{
    void RegisterTimelineViewProperties(Func<TimelineViewPropertiesKey, bool> isMatch, TimelineViewProperties properties);

    void RegisterEnvironmentViewProperties(Func<TimelineViewPropertiesKey, bool> isMatch, EnvironmentViewProperties properties);
}
