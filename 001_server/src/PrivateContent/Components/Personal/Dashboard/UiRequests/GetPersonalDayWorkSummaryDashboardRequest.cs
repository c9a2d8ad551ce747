/*
 * Mediator request asking for one date's personal work summary dashboard, marked as a UI request
 * open to any authenticated caller.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

[UiRequest(UiRequestAccess.Authenticated)]
public record GetPersonalDayWorkSummaryDashboardRequest(
	DateOnly Date
) : IRequest<GetPersonalDayWorkSummaryDashboardResponse>;
