/*
 * Computes which admin operations apply to one user, given the effective authentication type, the
 * id of the current user and whether the user count is below the license limit.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Configuration;
using Oblatix.CyveTor.Server.Authentication;

namespace Oblatix.CyveTor.Server.Users;

public class UserAllowedOperationsBuilder
{
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly int _currentUserId;
    private readonly bool _isUserCountBelowLicenseLimitAsync;

    public UserAllowedOperationsBuilder(IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, int currentUserId, bool isUserCountBelowLicenseLimitAsync)
    {
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _currentUserId = currentUserId;
        _isUserCountBelowLicenseLimitAsync = isUserCountBelowLicenseLimitAsync;
    }

    /// <summary>
    /// Example: under CyveTor auth, an active CyveTor user who is not the current user yields
    /// ResetPassword, ChangeEmail, SetPrimaryTeam, Archive, Rename and Delete, in that order.
    /// </summary>
    public IEnumerable<ServerUserOperation> GetAllowedOperations(AllowedOperationsUser user)
    {
        var authType = _effectiveAuthenticationTypeReader.Value;
        // Deleted or disabled users, and every user under OpenIdConnect authentication, get no
        // operations at all.
        if (user.Deleted || user.Status == ServerUserStatus.Disabled || authType == @"OpenIdConnect")
            yield break;

        // Type-specific operations come only when the user's type matches the effective
        // authentication type; for example, a Windows user under CyveTor auth gets only the shared
        // operations below.
        if (authType == @"CyveTor" && user.UserType == @"CyveTor")
        {
            // The current user never gets ResetPassword here, nor Delete at the end.
            if (user.UserId != _currentUserId && user.Status is ServerUserStatus.Active or ServerUserStatus.Forced)
                yield return ServerUserOperation.ResetPassword;

            if (user.Status == ServerUserStatus.Inactive)
                yield return ServerUserOperation.Activate;

            yield return ServerUserOperation.ChangeEmail;
        }
        else if (authType == @"Windows" && user.UserType == @"Windows")
        {
            yield return ServerUserOperation.UserDetailsFromAD;
            yield return ServerUserOperation.ChangeEmail;
        }
        else if (authType == @"MultiMethod")
        {
            yield return ServerUserOperation.ChangeEmail;
        }

        yield return ServerUserOperation.SetPrimaryTeam;
        // An archived user is offered Unarchive only while the count is below the license limit,
        // and never Archive; at the limit an archived user gets neither.
        if (user.Status == ServerUserStatus.Archived && _isUserCountBelowLicenseLimitAsync)
            yield return ServerUserOperation.Unarchive;
        else if (user.Status != ServerUserStatus.Archived)
            yield return ServerUserOperation.Archive;

        yield return ServerUserOperation.Rename;

        if (user.UserId != _currentUserId) yield return ServerUserOperation.Delete;
    }
}
