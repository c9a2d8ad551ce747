using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave.LeaveSummary;

/// <summary>
/// The leave of the year (0: this year) of each user whose leaves the current user approves.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetAnnualLeaveSummaryRequest(int Year) : IRequest<GetAnnualLeaveSummaryResponse>;
