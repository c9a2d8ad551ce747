/*
 * Describes how an environment is shown in timeline views: a name translation key, editor
 * properties and a display order.
 */
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines.ViewProperties;

public record EnvironmentViewProperties(string? NameTranslationKey, EnvironmentEditorProperties? EditorProperties,
    int? DisplayOrder)
{
    /// <summary>
    /// Returned by the registry when no environment rule matches a key.
    /// </summary>
    public static EnvironmentViewProperties Default = new(null, null, null);
}
