using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

[Obfuscation(Exclude = false, Feature = "control flow", ApplyToMembers = true)]
[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, IUserDatabase userDatabase, ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    /// <summary>
    /// Returns the deployment content from the settings snapshot, passed through TransformBackJson
    /// with transformPassword set to true before it is sent.
    /// </summary>
    [Authorize]
    [HttpGet("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadSetupUi);
        var result = _globalAppSettings.GetSnapshot().GetDeploymentContent()!;
        result.TransformBackJson(transformPassword: true);
        return result;
    }

    /// <summary>
    /// Answers Success or Invalid for the posted client user. When the authentication type is
    /// MultiMethod, it returns a 404 result instead. Any exception raised during the checks is
    /// logged and reported as Invalid.
    /// </summary>
    [Authorize]
    [HttpPost("checkUser")]
    public async Task<object> CheckUser([FromBody] CheckUserPostModel? model, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadSetupUi);

        var authenticationType = _effectiveAuthenticationTypeReader.Value;

        if (authenticationType == "MultiMethod")
            return new StatusCodeResult(404);


        var clientUsername = model?.ClientUsername;
        try
        {
            // A missing body or an empty username is Invalid without any lookup.
            if (string.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;

            if (authenticationType == "CyveTor")
            {
                // Users are keyed by the lowercased name, so "Alice" and "alice" match the same
                // record.
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", clientUsername.ToLower()), cancellationToken);
                if (users.Length == 0)
                    return ClientValidStatus.Invalid;
                // Only a user without a LockSecret counts. SingleOrDefault throws when more than
                // one such user matches, and the catch below turns that into Invalid.
                var user = users.SingleOrDefault(x => x.LockSecret == null);
                return user == null ? ClientValidStatus.Invalid : ClientValidStatus.Success;
            }

            // Other authentication types need exactly one backslash. "CORP\alice" splits into CORP
            // and alice, while "alice" or "a\b\c" is Invalid.
            var split = clientUsername.Split(new[] {'\\'});
            if (split.Length != 2)
                return ClientValidStatus.Invalid;

            var clientPassword = model!.ClientPassword;
            // Unless the caller sends a new password, the check uses the server password stored in
            // the deployment content instead of the posted one. That content is read with
            // transformPassword set to false.
            if (!model.UpdateClientPassword)
            {
                var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                deploymentFile!.TransformBackJson(transformPassword: false);
                clientPassword = deploymentFile?.Server?.Password;
            }

            return CheckWindowsUser(split[0], split[1], clientPassword) ? ClientValidStatus.Success : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    /// <summary>
    /// Returns the deployment settings as a downloadable attachment named
    /// CyveTorTrackerSettings.json.
    /// </summary>
    [Authorize]
    [HttpPost("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ReadSetupUi);

        this.Response.ContentType = MediaTypes.ApplicationJson;

        this.Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorTrackerSettings.json");

        // A missing file or missing server section is created empty, so the URL default below can
        // be set.
        var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
        deploymentFile.Server ??= new();
        deploymentFile.Server.Url ??= $"{this.Request.Scheme}://{this.Request.Host}";

        deploymentFile._override = "forbid"; // Do not allow to override setup file settings in general settings ui
        // The file is indented, uses camelCase names and omits null properties, so unset optional
        // fields do not appear in it.
        return this.Json(deploymentFile, new Newtonsoft.Json.JsonSerializerSettings
                                         {
                                             Formatting = Newtonsoft.Json.Formatting.Indented,
                                             NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                                             ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                                         });
    }

    /// <summary>
    /// Validates Windows credentials and returns the result as a bool. A domain equal to this
    /// machine's name, compared ignoring case, selects the machine context; any other name selects
    /// the domain context. Errors are logged and yield false.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, string? password)
    {
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
        try
        {
            using var pc = new PrincipalContext(contextType, domain);
            return pc.ValidateCredentials(username, password);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", username);
            return false;
        }
    }
}

public class SetupPostViewModel
{
    public string ServerUrl { get; set; }
    public string DataFolderOption { get; set; }
    public string DataFolder { get; set; }
    public string LogOnAs { get; set; }
    public string ClientUsername { get; set; }
    public string ClientPassword { get; set; }
    public bool UpdateClientPassword { get; set; }
    public bool UpdatePassword { get; set; }
    public bool LogOnAsFollowingMtAuth { get; set; }
    public string ClientUsernameMtAuth { get; set; }
    public bool SendAsFollowingUser { get; set; }
}
