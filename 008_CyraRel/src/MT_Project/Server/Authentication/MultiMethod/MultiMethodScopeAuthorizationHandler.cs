/*
 * Meets a MultiMethodScopeRequirement when the user's scopes include its Scope, compared
 * case-sensitively. Otherwise it leaves the requirement unmet without failing it, so other
 * handlers can still meet it.
 */
using Microsoft.AspNetCore.Authorization;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class MultiMethodScopeAuthorizationHandler : AuthorizationHandler<MultiMethodScopeRequirement>
{
	protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, MultiMethodScopeRequirement requirement)
	{
		if (context.User.GetScopes().Contains(requirement.Scope, StringComparer.Ordinal))
			context.Succeed(requirement);

		return Task.CompletedTask;
	}
}
