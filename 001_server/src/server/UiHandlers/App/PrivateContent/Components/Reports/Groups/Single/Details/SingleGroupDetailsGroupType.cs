/*
 * Lists group detail kinds; Application is one, so default zero names none.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.Details;

public enum SingleGroupDetailsGroupType
{
    Application = 1
}
