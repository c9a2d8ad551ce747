/*
 * Represents a Windows account as a user source, keyed by its security identifier string and named
 * by the account name. Details such as display name and email come from an optional lookup
 * delegate, which runs under a timeout given by the caller.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    private readonly Func<string, CancellationToken, Task<UserDetails?>>? _getUserDetailsBySidAsync;

    public string UserType => "Windows";

    public string UserKey { get; }

    public string Username { get; }

    public WindowsUser(
        string securityId,
        string username,
        Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        UserKey = securityId;
        Username = username;
        _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    public static WindowsUser Create(
        WindowsIdentity windowsIdentity,
        Func<string, CancellationToken, Task<UserDetails?>>? getUserDetailsBySidAsync = null)
    {
        if (windowsIdentity == null)
            throw new ArgumentNullException(nameof(windowsIdentity));

        // An identity without a user SID cannot supply a UserKey, so anonymous identities are
        // refused.
        if (windowsIdentity.User == null)
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

        return new WindowsUser(
            windowsIdentity.User.ToString(),
            windowsIdentity.Name,
            getUserDetailsBySidAsync);
    }

    public async Task<UserDetails?> GetUserDetailsAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Without a lookup delegate no details are available, and null is returned at once.
        if (_getUserDetailsBySidAsync is null)
            return null;

        // Linking keeps the caller's cancellation in force while adding the timeout, and the
        // source is disposed once the lookup finishes.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);

        var details = await _getUserDetailsBySidAsync(UserKey, timeoutSource.Token).ConfigureAwait(false);

        return details;
    }
}
