/*
 * Lists group kinds offered by the picker: application, document, website.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.ClientSettings.GroupPicker;

public enum PickerGroupType
{
    Application,
    Document,
    WebSite
}
