/*
 * Administration-tagged request carrying the Id of the token to rename and its new name.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Developer.ApiTokens;

[UiRequest(UiRequestAccess.Administration)]
public record RenameApiTokenRequest(string TokenId, string TokenName) : IRequest<Unit>;
