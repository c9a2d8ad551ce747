using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Adds a user who signs in with a password (an e-mail address as username), with roles and teams; the answer
/// holds the link with which the user sets the password.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record AddPasswordUserRequest(string Username, string DisplayName, int[] RoleIds, int[] TeamIds, int? PrimaryTeamId)
    : IRequest<AddPasswordUserResponse>;
