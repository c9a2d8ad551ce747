/*
 * UI request naming a user and one authentication method type to re-sync.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest]
public record SyncDirectoryUserMethodRequest(int UserId, string MethodType) : IRequest<Unit>;
