namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user as another system knows them (a Windows account, a password account), from which a server user is found or made.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string? Username { get; }

    /// <summary>
    /// The name and e-mail the other system has for the user; null where it has none.
    /// </summary>
    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}
