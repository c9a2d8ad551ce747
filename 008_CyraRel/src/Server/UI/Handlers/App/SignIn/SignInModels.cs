namespace Oblatix.CyveTor.Server.UiHandlers.App.SignIn;

/// <summary>
/// Asks for what the sign-in screen shows.
/// </summary>
[UiRequest]
public record GetSignInScreenRequest(string ReturnUrl) : IRequest<GetSignInScreenResponse>;

/// <summary>Requests the user signs in with a password.</summary>
[UiRequest]
public record SignInWithPasswordRequest(string Email, string Password) : IRequest<SignInResponse>;
