namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// The editor of an environment as the timeline views get it: the environment whose editor to use.
/// </summary>
public record EnvironmentEditorPropertiesModel(string EditorEnvironmentId, bool IsEditableOnDevice)
{
    /// <summary>
    /// The environment's editor: the one its properties name, else its own; null for no environment.
    /// </summary>
    public static EnvironmentEditorPropertiesModel? Create(string? environmentId, EnvironmentEditorProperties? properties) =>
        properties != null ? new(properties.EditorEnvironmentId, properties.IsEditableOnDevice)
        : environmentId != null ? new(environmentId, true)
        : null;
}
