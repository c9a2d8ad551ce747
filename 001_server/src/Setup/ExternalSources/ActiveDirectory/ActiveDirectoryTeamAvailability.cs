/*
 * Gates Active Directory team features on Windows sign-in being available.
 */
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;

public class ActiveDirectoryTeamAvailability
{
    private readonly WindowsSignInAvailability _windowsSignInAvailability;

    public ActiveDirectoryTeamAvailability(WindowsSignInAvailability windowsSignInAvailability)
    {
        _windowsSignInAvailability = windowsSignInAvailability;
    }

    public bool IsAvailable()
    {
        return _windowsSignInAvailability.IsAvailable();
    }

    /// <summary>
    /// When unavailable this throws NotFoundException, so callers see the named request as
    /// nonexistent rather than refused.
    /// </summary>
    public void AssertAvailable(string requestName)
    {
        if (!IsAvailable()) throw new NotFoundException($"Request '{requestName}' not found");
    }
}
