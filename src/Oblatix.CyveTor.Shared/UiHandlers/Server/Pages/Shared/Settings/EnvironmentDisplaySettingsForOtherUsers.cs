using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.UiHandlers.Server.Pages.Shared.Settings;

/// <summary>
/// The device order and visibility saved for another user's day view.
/// </summary>
public record EnvironmentDisplaySettingsForOtherUsers(EnvironmentDisplayItem[] SaveDeviceOrderViewModel, int UserId);
