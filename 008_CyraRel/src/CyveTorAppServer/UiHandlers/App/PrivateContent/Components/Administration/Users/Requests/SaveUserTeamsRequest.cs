using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Replaces the teams a user belongs to, and its primary team.
/// </summary>
/// <param name="UserId">The edited user's ID.</param>
/// <param name="TeamIds">The IDs of the teams the user belongs to.</param>
/// <param name="PrimaryTeamId">The ID of the user's primary team, or <c>null</c> to clear it.</param>
[UiRequest(UiRequestAccess.Any)]
public record SaveUserTeamsRequest(int UserId, int[] TeamIds, int? PrimaryTeamId)
    : IRequest<Unit>;
