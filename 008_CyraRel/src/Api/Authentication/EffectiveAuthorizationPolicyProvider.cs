/*
 * Supplies authorization policies that depend on the effective authentication type at each lookup.
 * The default policy and the "McpTools" policy each come in CyveTor, Windows and MultiMethod
 * variants. The variants are built once as static instances and chosen by SelectPolicy. Every
 * other named policy, and the fallback policy, is delegated to a standard
 * DefaultAuthorizationPolicyProvider built from the same options.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.Authentication;

public class EffectiveAuthorizationPolicyProvider : IAuthorizationPolicyProvider
{
    /// <summary>
    /// The CyveTor default accepts an authenticated user from either the OAuth or the Cookies
    /// scheme.
    /// </summary>
    private static readonly AuthorizationPolicy CyveTorDefaultPolicy = new AuthorizationPolicyBuilder(
            ServerAuthenticationSchemes.OAuth, ServerAuthenticationSchemes.Cookies)
        .RequireAuthenticatedUser()
        .Build();

    // MCP tools accept only OAuth access tokens.
    private static readonly AuthorizationPolicy CyveTorMcpToolsPolicy = new AuthorizationPolicyBuilder(
            ServerAuthenticationSchemes.OAuth)
        .RequireAuthenticatedUser()
        .Build();

    /// <summary>
    /// No scheme is named, so authentication runs through the default scheme, which is the
    /// type-selector policy scheme.
    /// </summary>
    private static readonly AuthorizationPolicy WindowsDefaultPolicy = new AuthorizationPolicyBuilder()
        .RequireAuthenticatedUser()
        .Build();

    /// <summary>
    /// Named Windows scheme only, so MCP tool calls on a Windows-type server authenticate through
    /// that scheme alone.
    /// </summary>
    private static readonly AuthorizationPolicy WindowsMcpToolsPolicy = new AuthorizationPolicyBuilder(
            "Windows")
        .RequireAuthenticatedUser()
        .Build();

    /// <summary>
    /// Like the Windows default, this relies on the selector's per-request forwarding.
    /// </summary>
    private static readonly AuthorizationPolicy MultiMethodDefaultPolicy = new AuthorizationPolicyBuilder()
        .RequireAuthenticatedUser()
        .Build();

    // MCP tools accept only bearer tokens issued with the mcp:tools scope.
    private static readonly AuthorizationPolicy MultiMethodMcpToolsPolicy = new AuthorizationPolicyBuilder(
            "MultiMethodBearer")
        .RequireAuthenticatedUser()
        .AddRequirements(new MultiMethodScopeRequirement("mcp:tools"))
        .Build();

    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly DefaultAuthorizationPolicyProvider _defaultAuthorizationPolicyProvider;

    public EffectiveAuthorizationPolicyProvider(
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        IOptions<AuthorizationOptions> authorizationOptions)
    {
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        // The inner provider keeps policies added through AddAuthorization, such as "IsNotCloud",
        // resolvable by name.
        _defaultAuthorizationPolicyProvider = new DefaultAuthorizationPolicyProvider(authorizationOptions);
    }

    // The selected policies depend on the effective authentication type, so they are not cached.
    public bool AllowsCachingPolicies => false;

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync()
    {
        return Task.FromResult(SelectPolicy(CyveTorDefaultPolicy, WindowsDefaultPolicy, MultiMethodDefaultPolicy));
    }

    public Task<AuthorizationPolicy?> GetFallbackPolicyAsync()
    {
        return _defaultAuthorizationPolicyProvider.GetFallbackPolicyAsync();
    }

    public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        // The name comparison is exact and case-sensitive, so any other spelling goes to the inner
        // provider.
        return policyName == "McpTools"
            ? Task.FromResult<AuthorizationPolicy?>(SelectPolicy(CyveTorMcpToolsPolicy, WindowsMcpToolsPolicy, MultiMethodMcpToolsPolicy))
            : _defaultAuthorizationPolicyProvider.GetPolicyAsync(policyName);
    }

    private AuthorizationPolicy SelectPolicy(AuthorizationPolicy cyveTorPolicy, AuthorizationPolicy windowsPolicy, AuthorizationPolicy multiMethodPolicy)
    {
        // Value throws until startup resolution has set it, so looking up a policy earlier fails.
        // Windows, Default and any other type get the Windows variant.
        return _effectiveAuthenticationTypeReader.Value switch
        {
            ServerAuthenticationType.CyveTor => cyveTorPolicy,
            ServerAuthenticationType.MultiMethod => multiMethodPolicy,
            _ => windowsPolicy
        };
    }
}
