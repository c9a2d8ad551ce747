/*
 * Response carrying the per-date detail rows along with an overall untagged-time total and a day
 * count.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime.Details;

public record GetUntaggedTimeReportDetailsResponse(UntaggedTimeReportDetailsRow[] Rows, double TotalUntaggedTime,
    int DaysWithUntaggedTime);
