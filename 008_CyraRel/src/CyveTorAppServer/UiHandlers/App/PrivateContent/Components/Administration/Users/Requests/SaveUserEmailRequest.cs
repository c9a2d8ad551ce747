using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

/// <summary>
/// Sets a new-sign-in-system user's email address manually, or activates an already enabled sign-in
/// method as the email source.
/// </summary>
/// <param name="UserId">The edited user's ID.</param>
/// <param name="SourceMethodType">The enabled sign-in method type used as the email source, or <c>null</c>.</param>
/// <param name="Email">The manual email address.</param>
[UiRequest(UiRequestAccess.Any)]
public record SaveUserEmailRequest(int UserId, string? SourceMethodType, string? Email)
    : IRequest<Unit>;
