using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.UiHandlers.Server.Pages.Shared.Settings;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// The setting <c>dayView.environmentDisplay</c>: the user's device order and visibility in the day view, and those
/// they saved for other users.
/// </summary>
public static class EnvironmentDisplaySettingsExtensions
{
    private const string Key = "dayView.environmentDisplay";

    public static EnvironmentDisplaySettings? GetEnvironmentDisplay(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<EnvironmentDisplaySettings?>(Key);

    public static void SetEnvironmentDisplay(this IGlobalAppSettingsWriter writer, EnvironmentDisplaySettings settings) => writer.Update(Key, settings);
}
