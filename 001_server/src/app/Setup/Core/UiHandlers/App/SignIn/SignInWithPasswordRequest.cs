using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.SignIn;

/// <summary>
/// Signs a user in with a password.
/// </summary>
/// <param name="Email">The email of the user signing in.</param>
/// <param name="Password">The password of the user signing in.</param>
[UiRequest(UiRequestAccess.None)]
public record SignInWithPasswordRequest(string Email, string Password) : IRequest<SignInResponse>;

/// <summary>
/// Carries the outcome of a sign-in call.
/// </summary>
/// <param name="Result">The outcome of the sign-in.</param>
public record SignInResponse(SignInResultModel Result);
