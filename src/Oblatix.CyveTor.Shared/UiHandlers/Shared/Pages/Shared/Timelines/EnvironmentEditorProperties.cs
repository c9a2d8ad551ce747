namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// Where the timelines of an environment are edited: in the editor of another environment (the server's, for the
/// server's timelines), and whether on the device itself.
/// </summary>
public record EnvironmentEditorProperties(string EditorEnvironmentId, bool IsEditableOnDevice);
