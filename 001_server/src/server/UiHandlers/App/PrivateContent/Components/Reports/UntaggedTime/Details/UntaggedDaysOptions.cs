/*
 * Chooses showing all days or only days with untagged time.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime.Details;

public enum UntaggedDaysOptions
{
    All,
    WithUntaggedTime
}
