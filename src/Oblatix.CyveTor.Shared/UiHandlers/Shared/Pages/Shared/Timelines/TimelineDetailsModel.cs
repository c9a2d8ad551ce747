namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// A timeline in the timeline views: its key and type, display name, whether it is private or read from an external
/// source, the last date with data shown, whether it is shown, its last change id and publish key.
/// </summary>
public record TimelineDetailsModel(string? TimelineKey, string TimelineType, string TimelineName, bool IsPrivate, bool IsExternalSource,
    string? LastVisibleDate, bool IsVisible, string? LastChangeId, string? PublishKey);
