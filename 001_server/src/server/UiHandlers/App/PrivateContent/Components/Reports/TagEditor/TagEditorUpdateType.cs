/*
 * Says whether a tag editor update targets a group or group list.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public enum TagEditorUpdateType
{
    Group,
    GroupList
}
