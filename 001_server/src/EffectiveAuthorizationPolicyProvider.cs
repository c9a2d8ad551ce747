/*
 * Picks authorization policies from the effective authentication type, read on every call rather
 * than fixed at startup. The default policy and the "McpTools" policy each come in three variants,
 * and SelectPolicy chooses one by the reader's current Value. Every other policy name, and the
 * fallback policy, goes to the framework's DefaultAuthorizationPolicyProvider, built over the same
 * AuthorizationOptions.
 */
namespace Oblatix.CyveTor.Server.Authentication;

using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

public class EffectiveAuthorizationPolicyProvider(
	IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
	IOptions<AuthorizationOptions> authorizationOptions) : IAuthorizationPolicyProvider
{
	private static readonly AuthorizationPolicy CyveTorDefaultPolicy = new AuthorizationPolicyBuilder(
			ServerAuthenticationSchemes.OAuth,
			ServerAuthenticationSchemes.Cookies)
		.RequireAuthenticatedUser()
		.Build();

	private static readonly AuthorizationPolicy CyveTorMcpToolsPolicy = new AuthorizationPolicyBuilder(
			ServerAuthenticationSchemes.OAuth)
		.RequireAuthenticatedUser()
		.Build();

	/// <summary>
	/// No scheme is named, so authentication runs through the application's default authenticate
	/// scheme.
	/// </summary>
	private static readonly AuthorizationPolicy WindowsDefaultPolicy = new AuthorizationPolicyBuilder()
		.RequireAuthenticatedUser()
		.Build();

	private static readonly AuthorizationPolicy WindowsMcpToolsPolicy = new AuthorizationPolicyBuilder("Windows")
		.RequireAuthenticatedUser()
		.Build();

	private static readonly AuthorizationPolicy MultiMethodDefaultPolicy = new AuthorizationPolicyBuilder()
		.RequireAuthenticatedUser()
		.Build();

	private static readonly AuthorizationPolicy MultiMethodMcpToolsPolicy = new AuthorizationPolicyBuilder("MultiMethodBearer")
		.RequireAuthenticatedUser()
		.AddRequirements(new MultiMethod.MultiMethodScopeRequirement("mcp:tools"))
		.Build();

	private readonly DefaultAuthorizationPolicyProvider _defaultAuthorizationPolicyProvider = new(authorizationOptions);

	/// <summary>
	/// Returning false stops ASP.NET Core from caching policies, so a change in the reader's Value
	/// takes effect on the next request.
	/// </summary>
	public bool AllowsCachingPolicies => false;

	public Task<AuthorizationPolicy> GetDefaultPolicyAsync()
	{
		return Task.FromResult(SelectPolicy(
			CyveTorDefaultPolicy,
			WindowsDefaultPolicy,
			MultiMethodDefaultPolicy));
	}

	public Task<AuthorizationPolicy?> GetFallbackPolicyAsync()
	{
		return _defaultAuthorizationPolicyProvider.GetFallbackPolicyAsync();
	}

	public Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
	{
		// Names registered in AuthorizationOptions, such as "IsNotCloud", resolve through the
		// default provider.
		if (policyName != "McpTools")
		{
			return _defaultAuthorizationPolicyProvider.GetPolicyAsync(policyName);
		}

		return Task.FromResult<AuthorizationPolicy?>(SelectPolicy(
			CyveTorMcpToolsPolicy,
			WindowsMcpToolsPolicy,
			MultiMethodMcpToolsPolicy));
	}

	private AuthorizationPolicy SelectPolicy(
		AuthorizationPolicy cyveTorPolicy,
		AuthorizationPolicy windowsPolicy,
		AuthorizationPolicy multiMethodPolicy)
	{
		// For example, "MultiMethod" gives the third argument, while "Windows", null or any
		// unknown value gives the Windows variant.
		return effectiveAuthenticationTypeReader.Value switch
		{
			"CyveTor" => cyveTorPolicy,
			"MultiMethod" => multiMethodPolicy,
			_ => windowsPolicy,
		};
	}
}
