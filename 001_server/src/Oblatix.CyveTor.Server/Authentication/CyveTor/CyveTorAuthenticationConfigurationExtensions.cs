/*
 * Adds cookie authentication, whose principal checks and challenge responses go to
 * CookieValidator, and also adds the Ropcg scheme and data protection. The Autofac container
 * passed in must already be able to resolve CookieValidator, which CyveTorAuthenticationModule
 * registers.
 */
using Autofac;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.CyveTor.DataProtection;
using Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

public static class CyveTorAuthenticationConfigurationExtensions
{
    public static void AddCyveTorAuthenticationHandlers(this IServiceCollection services, IContainer container)
    {
        services.AddAuthentication()
            .AddCookie(
                options =>
                {
                    // The validator is resolved inside the options callback, so the container is
                    // used when cookie options are built, not when this method runs.
                    var cookieValidator = container.Resolve<CookieValidator>();
                    options.LoginPath = new PathString("/authentication/login");
                    options.Events = new CookieAuthenticationEvents
                    {
                        OnValidatePrincipal = cookieValidator.ValidateAsync,
                        OnRedirectToLogin = cookieValidator.RedirectToLoginAsync,
                        OnRedirectToAccessDenied = cookieValidator.RedirectToAccessDeniedAsync,
                    };
                    // Sliding expiration renews the cookie on activity, and ValidateAsync still
                    // runs on each request that carries it, so a renewed cookie can still be
                    // revoked.
                    options.SlidingExpiration = true;
                })
            .AddRopcgAuthentication(_ => { });

        services.AddCyveTorDataProtection(container);
    }
}
