/*
 * Serves the admin setup endpoints that expose the deployment settings and test client
 * credentials. Every action first asserts the caller's token for Operation.PostSendMail, then
 * reads deployment content from a fresh GlobalAppSettings snapshot. Get returns that content after
 * DeploymentContentPasswords.Apply with true. Post returns it as a downloadable JSON attachment
 * with defaults filled in. CheckUser validates a client username against the user database or, for
 * domain-style names, against Windows through CheckWindowsUser.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using System.Runtime.Versioning;
using System.Linq;
using System.DirectoryServices.AccountManagement;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [HttpGet]
    [Authorize]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.PostSendMail);

        var content = _globalAppSettings.GetSnapshot().GetDeploymentContent();

        DeploymentContentPasswords.Apply(content, true);

        return content;
    }

    [HttpPost("checkUser")]
    [Authorize]
    public async Task<object> CheckUser([FromBody] CheckUserPostModel model, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.PostSendMail);

        var authType = _effectiveAuthenticationTypeReader.Value;
        // Under MultiMethod authentication the action answers with a 404 result instead of a
        // ClientValidStatus.
        if (authType == "MultiMethod")
        {
            return new StatusCodeResult(StatusCodes.Status404NotFound);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // A null model yields a null username, which returns Invalid just below, so model is known
        // to be non-null when its password is read later.
        var clientUsername = model?.ClientUsername;

        // Cancellation thrown inside this try is caught by the general handler and returns
        // Invalid; only the check above the try propagates.
        try
        {
            if (string.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;

            cancellationToken.ThrowIfCancellationRequested();

            if (authType == "CyveTor")
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The key is lowercased before lookup, so "Admin" and "admin" find the same
                // record.
                var results = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", clientUsername.ToLower()),
                    cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                if (results.Length == 0)
                    return ClientValidStatus.Invalid;

                // Exactly one unlocked match gives Valid, and matches that all carry a LockSecret
                // give Locked. Two or more unlocked matches make SingleOrDefault throw, and the
                // catch turns that into Invalid.
                var user = results.SingleOrDefault(a => a.LockSecret is null);

                return user is not null
                    ? ClientValidStatus.Valid
                    : ClientValidStatus.Locked;
            }

            var parts = clientUsername.Split('\\');
            if (parts.Length != 2)
            {
                return ClientValidStatus.Invalid;
            }

            var clientPassword = model.ClientPassword;
            // Without a password update, the stored server password from the deployment content is
            // checked in place of the submitted one; missing content or server gives a null
            // password.
            if (!model.UpdateClientPassword)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                DeploymentContentPasswords.Apply(deploymentContent, false);
                clientPassword = deploymentContent?.Server?.Password;
            }

            return CheckWindowsUser(parts[0], parts[1], clientPassword)
                ? ClientValidStatus.Valid
                : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [HttpPost]
    [Authorize]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.PostSendMail);

        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorTrackerSettings.json");

        // Missing content, server or URL are filled in, so the download always carries a server
        // URL, defaulting to the request's scheme and host.
        var content = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();

        content.Server ??= new();

        content.Server.Url ??= $"{Request.Scheme}://{Request.Host}";

        content._override = "forbid";

        // Output is indented and camelCased and omits null properties; unlike Get, no
        // DeploymentContentPasswords.Apply step runs first.
        return Json(content, new JsonSerializerSettings()
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, string password)
    {
        // A domain equal to the local machine name, ignoring case, is checked against local
        // accounts, and any other name is treated as a domain. An exception from creating the
        // context or validating is logged and reported as false.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName)
            ? ContextType.Machine
            : ContextType.Domain;

        try
        {
            using PrincipalContext pc = new(contextType, domain);

            return pc.ValidateCredentials(username, password);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", username);
            return false;
        }
    }
}
