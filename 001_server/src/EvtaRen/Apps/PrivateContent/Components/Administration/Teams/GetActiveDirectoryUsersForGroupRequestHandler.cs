/*
 * Defines the request for the users of one directory group, given by domain name and group SID,
 * and the response that lists each user as a name and SID pair.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.Administration)]
public record GetActiveDirectoryUsersForGroupRequest(string DomainName, string GroupSid) : IRequest<GetActiveDirectoryUsersForGroupResponse>;

public record GetActiveDirectoryUsersForGroupResponse(ActiveDirectoryUserModel[] ActiveDirectoryUsers);

public record ActiveDirectoryUserModel(string Name, string Sid);
