namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

using Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

/// <summary>
/// Request to set a user's email: either typed manually or taken from one of the user's sign-in
/// methods that can supply it. The request sets the email source and the email itself.
/// </summary>
/// <param name="UserId">The ID of the user to edit.</param>
/// <param name="SourceMethodType">The sign-in method type the email follows, or <c>null</c> for
/// the manually typed address.</param>
/// <param name="Email">The manually typed email address (used only with <c>null</c>
/// <paramref name="SourceMethodType" />); validated.</param>
[UiRequest(Oblatix.CyveTor.Shared.Ui.UiRequestAccess.Administration)]
public record SaveUserEmailRequest(int UserId, string? SourceMethodType, string? Email) : IRequest<Unit>;
