namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// A device in a saved day view order, with its visibility (null: shown).
/// </summary>
public record EnvironmentDisplayItem(string EnvironmentId, string? Visibility);
