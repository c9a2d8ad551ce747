/*
 * Mediator request for one group's detail rows, filtered by dates, team, users, weekdays and
 * hours, with paging.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.Details;

/// <summary>
/// The attribute limits this request to authenticated callers.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetSingleGroupDetailsRequest(
    int Type,
    string GroupKeys,
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[] UserIds,
    int Page,
    int PageSize,
    string DaysOfWeek,
    string HoursOfDay) : IRequest<GetSingleGroupDetailsResponse>;
