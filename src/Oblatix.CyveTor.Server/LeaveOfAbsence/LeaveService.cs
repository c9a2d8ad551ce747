using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// The leaves of users, as the current authorization allows.
/// </summary>
public class LeaveService(LeaveDatabase leaveDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor)
{
    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.PreviewUserTimeOfAbsenceList);
        await leaveDatabase.DeleteAllForUserAsync(userId, cancellationToken).ConfigureAwait(false);
    }
}
