namespace Oblatix.CyveTor.Shared.Security;

public interface IAuthorizationTokenAccessor
{
    /// <summary>
    /// The current context's token; <see cref="AuthorizationToken.Nothing"/> without a user.
    /// </summary>
    AuthorizationToken Token { get; }
}
