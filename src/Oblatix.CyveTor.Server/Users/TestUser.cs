using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// The user named by the <c>Test-User</c> request header, trusted only in test mode.
/// </summary>
public class TestUser(string username) : IUserSource
{
    public string UserType => "Test";
    public string UserKey => username.ToLowerInvariant();
    public string? Username => username;

    public static TestUser? CreateFromWebRequestHeaderValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : new TestUser(value.Trim());

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(Username, null));
}
