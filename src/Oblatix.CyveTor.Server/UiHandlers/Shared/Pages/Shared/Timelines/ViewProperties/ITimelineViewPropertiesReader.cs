namespace Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines.ViewProperties;

/// <summary>
/// Tells how timelines and their environments show in the timeline views, by environment and timeline type.
/// </summary>
public interface ITimelineViewPropertiesReader
{
    TimelineViewProperties GetTimelineViewProperties(TimelineViewPropertiesKey key);

    EnvironmentViewProperties GetEnvironmentViewProperties(TimelineViewPropertiesKey key);
}
