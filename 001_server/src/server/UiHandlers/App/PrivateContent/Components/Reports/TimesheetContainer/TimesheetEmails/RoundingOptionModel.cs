/*
 * Lists rounding options Nearest, Top, Bottom and KeepSameTotal, Nearest being zero.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TimesheetContainer.TimesheetEmails;

public enum RoundingOptionModel
{
    Nearest,
    Top,
    Bottom,
    KeepSameTotal
}
