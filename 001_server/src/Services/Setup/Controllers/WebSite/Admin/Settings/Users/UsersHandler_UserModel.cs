/*
 * Builds the per-user row model for the user admin settings. Create copies the scalar fields and
 * derives the sign-in method list and the boolean flags. It leaves the role, role-model and team
 * lists empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Users;

public record UsersHandler_UserModel(
    int UserId,
    string? Username,
    string? Email,
    string? Name,
    string? DisplayName,
    string? ActivationLink,
    List<string> Roles,
    List<UsersHandler_RoleModel> RoleModels,
    List<string> Teams,
    string? PrimaryTeam,
    int? ActiveStatus,
    string? UserType,
    UsersHandler_SignInMethodModel[] SignInMethods,
    bool HasMailError,
    bool IsCurrentUser,
    string[] AllowedOperations)
{
    public static UsersHandler_UserModel Create(
        int userId,
        string? username,
        string? email,
        string? name,
        string? displayName,
        string? activationLink,
        string? primaryTeam,
        int? activeStatus,
        string? userType,
        IReadOnlyList<ServerUserAuthMethod>? authMethods,
        string? mailError,
        int currentUserId,
        IReadOnlySet<ServerUserOperation> allowedOperations,
        DateTime utcNow)
    {
        var roles = new List<string>();
        var roleModels = new List<UsersHandler_RoleModel>();
        var teams = new List<string>();
        var primaryTeam1 = primaryTeam;
        var activeStatus1 = activeStatus;
        var userType1 = userType;
        // With authMethods present, each method keeps its own username and gets pending-activation
        // and pending-reset flags from PasswordLinkRules, checked against utcNow. With authMethods
        // null, the methods come from the legacy userType, their account comes from username and
        // email, and both flags are false.
        var signInMethods = authMethods?.Select(m => new UsersHandler_SignInMethodModel(
                m.MethodType,
                m.Username,
                PasswordLinkRules.IsPendingActivation(m),
                PasswordLinkRules.IsPendingPasswordReset(m, utcNow)))
            .ToArray()
            ?? LegacyMethodTypes.GetMethodTypes(userType)
                .Select(type => new UsersHandler_SignInMethodModel(
                    type,
                    LegacyMethodTypes.GetAccount(type, username.MustNotBeNull(nameof(username)), email),
                    PendingActivation: false,
                    PendingPasswordReset: false))
                .ToArray();

        return new UsersHandler_UserModel(
            userId,
            username,
            email ?? string.Empty,
            name,
            displayName,
            activationLink,
            roles,
            roleModels,
            teams,
            primaryTeam1,
            activeStatus1,
            userType1,
            signInMethods,
            mailError != null,
            userId == currentUserId,
            allowedOperations.Select(o => o.ToString()).ToArray()
        );
    }
}
