namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

using Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// Request to set a user's display name: <see cref="SourceMethodType" /> equal to <c>null</c>
/// uses the manually entered value in <see cref="DisplayName" />, any other value takes the name
/// from the sign-in method of that type.
/// </summary>
/// <param name="UserId">The ID of the user to edit.</param>
/// <param name="SourceMethodType">The sign-in method type whose name is used, or <c>null</c> for
/// the manually entered name.</param>
/// <param name="DisplayName">The manually entered display name (used only with <c>null</c>
/// <paramref name="SourceMethodType" />); required.</param>
[UiRequest(Oblatix.CyveTor.Shared.Ui.UiRequestAccess.Administration)]
public record SaveUserDisplayNameRequest(int UserId, string? SourceMethodType, string? DisplayName) : IRequest<Unit>;
