using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

/// <summary>
/// Asks for the teams and users whose tags the current user may edit in the tag editor.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetTeamsAndUsersForTagEditingRequest : IRequest<GetTeamsAndUsersForTagEditingResponse>;
