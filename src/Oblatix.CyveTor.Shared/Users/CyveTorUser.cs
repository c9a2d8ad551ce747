using System.Net.Mail;
using System.Security.Claims;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user of the CyveTor (password) sign-in system: the username is an e-mail address, whose lower-case form is the
/// user key.
/// </summary>
public sealed class CyveTorUser : IUserSource
{
    public CyveTorUser(string username, string? displayName = null, string? password = null, string? token = null,
        string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
    {
        Username = username;
        UserKey = CreateUserKey(username);
        DisplayName = displayName ?? username;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public CyveTorUser(string username, string passwordResetSecret, DateTime passwordResetDate)
        : this(username, passwordResetSecret: passwordResetSecret)
    {
        PasswordResetDate = passwordResetDate;
    }

    public string UserType => "CyveTor";
    public string UserKey { get; }
    public string Username { get; }
    public string DisplayName { get; }
    public string? Password { get; }
    public string? Token { get; }
    public string? CookieSecret { get; }
    public string? LockSecret { get; }
    public string? PasswordResetSecret { get; }
    public DateTime? PasswordResetDate { get; }

    public static string CreateUserKey(string email) => email.ToLowerInvariant();

    /// <summary>
    /// The user of a CyveTor sign-in cookie (name identifier: the user key; name: the display name).
    /// </summary>
    public static CyveTorUser Create(ClaimsIdentity identity) =>
        new(identity.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? throw new InvalidOperationException("The identity has no user key."),
            identity.FindFirst(ClaimTypes.Name)?.Value);

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(DisplayName, Username));
}
