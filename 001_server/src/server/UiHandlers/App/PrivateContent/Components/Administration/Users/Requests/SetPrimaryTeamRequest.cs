using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Sets which of the user's teams is their primary team, or clears it.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record SetPrimaryTeamRequest(int UserId, int? TeamId) : IRequest<Unit>;
