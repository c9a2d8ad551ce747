/*
 * Registers the cookie scheme with this program's validator and login path, then the bearer-token
 * scheme with default options, then the OpenIddict setup.
 */
using Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;
using Autofac;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

public static class CyveTorAuthenticationConfigurationExtensions
{
	public static void AddCyveTorAuthenticationHandlers(this IServiceCollection services, IContainer container)
	{
		services
			.AddAuthentication()
			.AddCookie(a => {
				// The validator is resolved inside the options delegate, so the container must be
				// built before the cookie options are first created.
				var cookieValidator = container.Resolve<CookieValidator>();
				a.LoginPath = "/authentication/login";
				a.Events = new CookieAuthenticationEvents {
					OnValidatePrincipal = cookieValidator.ValidateAsync,
					OnRedirectToLogin = cookieValidator.RedirectToLoginAsync,
					OnRedirectToAccessDenied = cookieValidator.RedirectToAccessDeniedAsync,
				};
				a.SlidingExpiration = true;
			})
			.AddRopcgAuthentication(_ => { });

		OpenIddictConfigurationExtensions.AddOpenIddictAuthentication(services, container);
	}
}
