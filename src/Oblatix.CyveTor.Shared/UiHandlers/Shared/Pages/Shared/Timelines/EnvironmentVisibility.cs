namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// Whether a device is shown in the day view, as the saved device order holds it (no value: shown).
/// </summary>
public static class EnvironmentVisibility
{
    public const string Visible = "Visible";
    public const string Hidden = "Hidden";
}
