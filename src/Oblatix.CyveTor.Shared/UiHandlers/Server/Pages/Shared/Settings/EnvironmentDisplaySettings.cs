using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.UiHandlers.Server.Pages.Shared.Settings;

/// <summary>
/// A user's saved device order and visibility for the day view, and those saved for the users whose tags they edit.
/// </summary>
public record EnvironmentDisplaySettings(EnvironmentDisplayItem[]? Environments, EnvironmentDisplaySettingsForOtherUsers[]? OtherUsers);
