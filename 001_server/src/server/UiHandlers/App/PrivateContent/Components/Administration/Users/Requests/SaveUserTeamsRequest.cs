using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Replaces the teams a user belongs to. Hand-maintained teams gain or lose the membership; a team whose
/// members come from a directory is rejected unless the user already belongs to it.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record SaveUserTeamsRequest(int UserId, int[] TeamIds, int? PrimaryTeamId) : IRequest<Unit>;
