namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// A device (environment) in the timeline views: its name and system, whether it is the server or a device, whether
/// it is shown and has screenshots, and its timelines.
/// </summary>
public record TimelineEnvironmentModel(string? EnvironmentId, EnvironmentEditorPropertiesModel? EditorProperties, string Name,
    string? OperatingSystemName, string EnvironmentType, bool IsVisible, bool HasScreenshots, TimelineDetailsModel[] Timelines);
