/*
 * Request for the untagged time report details; the IRequest type parameter tells the mediator to
 * answer it with GetUntaggedTimeReportDetailsResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime.Details;

/// <summary>
/// The UiRequest attribute restricts this request to authenticated callers.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetUntaggedTimeReportDetailsRequest(DateOnly From, DateOnly To, string[] UserIds, int? TeamId,
    string DaysOfWeek, int UntaggedDays) : IRequest<GetUntaggedTimeReportDetailsResponse>;
