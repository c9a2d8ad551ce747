namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// A user in the timeline views, with their devices (environments) and their timelines.
/// </summary>
public record TimelineUserModel(string DisplayName, TimelineEnvironmentModel[] Environments);
