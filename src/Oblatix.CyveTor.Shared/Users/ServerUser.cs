using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Equatable;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user of the server. <see cref="UserType"/> is <c>Windows</c> or <c>CyveTor</c> (the older sign-in systems, where
/// <see cref="UserKey"/> is the SID or the lower-case email) or <c>MultiMethod</c> (sign-in methods in
/// <see cref="AuthMethods"/>, a generated key). Secrets and tokens are kept encrypted. Changes give a new instance.
/// </summary>
public sealed record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; } = string.Empty;
    public string UserKey { get; init; } = string.Empty;
    public string? Username { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Email { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }

    /// <summary>
    /// One of <see cref="UserActiveStatus"/>.
    /// </summary>
    public int ActiveStatus { get; init; }

    /// <summary>
    /// Marked as deleted: its references are being removed before the user itself is.
    /// </summary>
    public bool Deleted { get; init; }

    public int? PrimaryTeamId { get; init; }
    public string? MailError { get; init; }
    public ReadOnlyEquatableList<ServerUserAuthMethod>? AuthMethods { get; init; }

    /// <summary>
    /// The sign-in method type that supplies the name (email); null where it was entered by hand.
    /// </summary>
    public string? NameSource { get; init; }

    public string? EmailSource { get; init; }
    public DateTime UpdatedUtcTime { get; init; }
    public RandomSequence? Timestamp { get; init; }

    [JsonIgnore]
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Name) ? Name : Username ?? Email ?? AuthMethods?.FirstOrDefault()?.Username ?? UserKey;

    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string? email = null,
        string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, int activeStatus = UserActiveStatus.Active) =>
        new()
        {
            UserType = userType, UserKey = userKey, Username = username, Name = name, Email = email, Password = password,
            Token = token, CookieSecret = cookieSecret, LockSecret = lockSecret, ActiveStatus = activeStatus
        };

    public static ServerUser CreateNewMultiMethod(string name, ServerUserAuthMethod method, string? email, string? nameSource, string? emailSource) =>
        new()
        {
            UserType = "MultiMethod", UserKey = Guid.NewGuid().ToString(), Name = name, Email = email,
            AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>([method]), NameSource = nameSource, EmailSource = emailSource
        };

    public ServerUser Archive() => this with { ActiveStatus = UserActiveStatus.Archived };

    public ServerUser Activate() => this with { ActiveStatus = UserActiveStatus.Active };

    public ServerUser Deactivate() => this with { ActiveStatus = UserActiveStatus.Disabled };

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Update(string username, string name, string userKey) => this with { Username = username, Name = name, UserKey = userKey };

    public ServerUser Update(string username, string name, string userKey, string? email) =>
        Update(username, name, userKey) with { Email = email };

    /// <summary>
    /// The password user must set a new password through the link that the lock secret opens.
    /// </summary>
    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret, ActiveStatus = UserActiveStatus.Forced };

    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        this with { Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = null, ActiveStatus = Unlocked() };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>
    /// Sets the password even where the account waits for activation or a new password, and ends that wait.
    /// </summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        ResetPassword(password, token, cookieSecret) with { LockSecret = null, ActiveStatus = Unlocked() };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    private int Unlocked() => ActiveStatus is UserActiveStatus.Inactive or UserActiveStatus.Forced ? UserActiveStatus.Active : ActiveStatus;
}
