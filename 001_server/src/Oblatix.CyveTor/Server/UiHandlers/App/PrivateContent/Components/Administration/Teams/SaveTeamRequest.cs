/*
 * Defines the administration-only request to save a team, carrying an optional id, the team name
 * and the selected users.
 */
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

/// <summary>
/// SelectedUserIds defaults to null, so callers may omit it.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record SaveTeamRequest(
    int? TeamId,
    string TeamName,
    string[] SelectedUsers,
    int[]? SelectedUserIds = null) : IRequest<Unit>;
