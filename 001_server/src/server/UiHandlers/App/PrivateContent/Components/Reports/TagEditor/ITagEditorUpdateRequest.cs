/*
 * Declares a tag editor update's optional user or team and common id.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public interface ITagEditorUpdateRequest
{
    int? UserId { get; }
    int? TeamId { get; }
    int CommonId { get; }
}
