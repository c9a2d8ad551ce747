/*
 * Adds or updates an administrator of the CyveTor user type and gives it the administrator server
 * role. AddAdministratorAsync checks the username and builds a CyveTorUser, whose email check the
 * username must pass. It then runs CreateCyvetorUserAdministratorAsync inside a scope that the
 * scoped task runner opens, and that scope supplies the IUserService and the ServerRoleDatabase.
 * That method either creates and unlocks a missing user or, when updating is allowed, resets an
 * existing user's password, and it checks the password against the policy before either write. It
 * ends by granting the role, and it logs every outcome through a SecurityLogger built for the
 * call.
 */
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

/// <summary>
/// Implements ISecurityService for CyveTor users; the user service and role database are not
/// injected here but come from a fresh scope on each call.
/// </summary>
public class CyveTorSecurity : ISecurityService
{
    private readonly IScopedTaskRunner _scopedTaskRunner;
    private readonly TokenGenerator _tokenGenerator;
    private readonly PasswordValidator _passwordValidator;
    private readonly ILogger<CyveTorSecurity> _logger;

    public CyveTorSecurity(
        IScopedTaskRunner scopedTaskRunner, 
        TokenGenerator tokenGenerator,
        PasswordValidator passwordValidator,
        ILogger<CyveTorSecurity> logger
    )
    {
        _scopedTaskRunner = scopedTaskRunner;
        _tokenGenerator = tokenGenerator;
        _passwordValidator = passwordValidator;
        _logger = logger;
    }

    public async Task<AddAdministratorResult> AddAdministratorAsync(string username, string password, bool updateUserIfExists, bool logToConsole, CancellationToken cancellationToken)
    {
        // Built per call, so console echo follows this call's logToConsole flag only.
        var logger = new SecurityLogger(_logger, logToConsole);

        // A null or empty username stops here, before any token is generated or any database is
        // touched.
        if (string.IsNullOrEmpty(username))
        {
            logger.Log(
                ConsoleWriterEntryType.Error,
                "Username required.");
            return AddAdministratorResult.InvalidUsername;
        }

        // Four fresh values from the token generator are built into the user on every call, even
        // when the user already exists and only its password may be reset.
        var mtUser = new Oblatix.CyveTor.Shared.Users.CyveTorUser(
            username, "Admin",
            password,
            _tokenGenerator.Generate(),
            _tokenGenerator.Generate(),
            _tokenGenerator.Generate(),
            _tokenGenerator.Generate());

        // ValidateEmail on the constructed user is the check on the username's format; failing it
        // returns InvalidUsername, the same result as an empty name.
        if (!mtUser.ValidateEmail())
        {
            logger.Log(
                ConsoleWriterEntryType.Error,
                "Username must be a valid email address.");
            return AddAdministratorResult.InvalidUsername;
        }

        using (Profiler.Task("AddAdministrator (CyveTorUser)"))
        {
            // Starts as Created and is overwritten by the callback's outcome; ExecuteAsync is
            // awaited before the value is read.
            var result = AddAdministratorResult.Created;

            // The user service and role database exist only inside the runner's scope, so every
            // use of them happens within this callback.
            await _scopedTaskRunner.ExecuteAsync<IUserService, ServerRoles.ServerRoleDatabase>(
                async (userService, serverRoleDatabase) =>
                {
                    result = await CreateCyvetorUserAdministratorAsync(mtUser, userService, serverRoleDatabase,
                        updateUserIfExists, logger, cancellationToken);
                },
                cancellationToken);

            return result;
        }
    }

    /// <summary>
    /// The username is passed to the validator alongside the password as a one-element array; on
    /// failure the validator's message is logged as an error and false is returned.
    /// </summary>
    private bool ValidatePasswordAsync(CyveTorUser mtUser, SecurityLogger logger)
    {
        var result = _passwordValidator.Validate(mtUser.Password, new[] { mtUser.Username });
        if (!result.Success)
        {
            logger.Log(
                ConsoleWriterEntryType.Error,
                result.Message);
            return false;
        }
        return true;
    }

    private async Task<AddAdministratorResult> CreateCyvetorUserAdministratorAsync(
        CyveTorUser mtUser, 
        IUserService userService,
        ServerRoleDatabase serverRoleDatabase,
        bool updateUserIfExists,
        SecurityLogger logger,
        CancellationToken cancellationToken)
    {
        logger.Log(
            ConsoleWriterEntryType.Information,
            "Checking if user already exists...");

        // A null result means no user matches, which leads to creation below.
        var user = await userService.GetAsync(mtUser, cancellationToken).ConfigureAwait(false);
        if (user == null)
        {
            // The password is validated only on the paths that write it: creation here and the
            // reset below.
            if (!ValidatePasswordAsync(mtUser, logger))
            {
                return AddAdministratorResult.InvalidPassword;
            }

            // The created user is kept in user because the role grant at the end needs it; it is
            // unlocked right after creation.
            user = await userService.CreateUserAsync(mtUser, cancellationToken).ConfigureAwait(false);
            await userService.UnlockUserAsync(mtUser, cancellationToken).ConfigureAwait(false);
            logger.Log(
                ConsoleWriterEntryType.Information,
                "User created.");
        
        }
        else
        {
            logger.Log(
                ConsoleWriterEntryType.Information,
                "User found.");
            
            // Without updateUserIfExists, an existing user is left untouched and gets no role
            // grant.
            if (!updateUserIfExists)
            {
                return AddAdministratorResult.AlreadyExists;
            }

            if (mtUser.Password != null) //if we do not want to set the password, and user already exists, the previous password is used
            {
                if (!ValidatePasswordAsync(mtUser, logger))
                {
                    return AddAdministratorResult.InvalidPassword;
                }

                await userService.ResetPasswordHardAsync(mtUser, cancellationToken).ConfigureAwait(false);
                logger.Log(
                    ConsoleWriterEntryType.Information,
                    "User password set.");
            }
        }

        // Reached by both new and updated users; an existing user given a null password only
        // receives the grant.
        await AdministratorRoleHelper.GrantAsync(serverRoleDatabase, user, logger, cancellationToken).ConfigureAwait(false);

        // Created is returned for both new and updated users, with no separate result for an
        // existing one.
        return AddAdministratorResult.Created;
    }
}
