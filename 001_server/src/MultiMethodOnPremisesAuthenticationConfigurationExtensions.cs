/*
 * Sets up on-premises authentication and authorization. One IEffectiveAuthenticationTypeReader,
 * resolved from the Autofac container, is shared by the policy provider and the scheme selector.
 * That way, policy choice and scheme forwarding follow the same current authentication type.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Autofac;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Authentication;

public static class OnPremisesAuthenticationConfigurationExtensions
{
	public static void AddOnPremisesAuthentication(this IServiceCollection services, IContainer container)
	{
		var authenticationTypeReader = container.Resolve<IEffectiveAuthenticationTypeReader>();
		var schemeSelector = new EffectiveAuthenticationSchemeSelector(authenticationTypeReader);

		services.AddAuthorization(options =>
		{
			// The assertion always returns true, so this policy lets every request through.
			options.AddPolicy("IsNotCloud", policy => policy.RequireAssertion(_ => true));
		});

		// Registering the provider as the IAuthorizationPolicyProvider singleton makes every
		// policy lookup go through EffectiveAuthorizationPolicyProvider.
		services.AddSingleton<IAuthorizationPolicyProvider>(serviceProvider => new EffectiveAuthorizationPolicyProvider(
			authenticationTypeReader,
			serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<AuthorizationOptions>>()));

		services
			.AddAuthentication(options =>
			{
				// All three defaults point at the policy scheme, so every request is forwarded to
				// whatever scheme the selector returns.
				options.DefaultScheme = ServerAuthenticationSchemes.AuthenticationTypeSelector;
				options.DefaultAuthenticateScheme = ServerAuthenticationSchemes.AuthenticationTypeSelector;
				options.DefaultChallengeScheme = ServerAuthenticationSchemes.AuthenticationTypeSelector;
			})
			.AddPolicyScheme(ServerAuthenticationSchemes.AuthenticationTypeSelector, "Authentication type selector", options =>
			{
				options.ForwardDefaultSelector = schemeSelector.Select;
			});

		services.AddCyveTorAuthenticationHandlers(container);
		services.AddMultiMethodAuthentication(container);
	}
}
