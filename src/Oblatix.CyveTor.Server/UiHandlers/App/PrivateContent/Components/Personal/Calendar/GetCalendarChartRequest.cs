using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

/// <summary>
/// The leave calendar around From..To: the leaves, the users and the kind of each day.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetCalendarChartRequest(DateOnly From, DateOnly To) : IRequest<GetCalendarChartResponse>;
