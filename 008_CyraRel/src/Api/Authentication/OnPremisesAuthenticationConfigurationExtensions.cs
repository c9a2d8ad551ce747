/*
 * Registers on-premises authentication and authorization. The effective-type reader is taken once
 * from the Autofac container and shared by the scheme selector and the policy provider. A single
 * policy scheme is the default for authenticate and challenge, and it forwards each request to
 * whichever scheme the selector picks. The CyveTor and MultiMethod handler sets are then added.
 */
using Autofac;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Authentication;

public static class OnPremisesAuthenticationConfigurationExtensions
{
    public static void AddOnPremisesAuthentication(this IServiceCollection services, IContainer container)
    {
        var authenticationTypeReader = container.Resolve<IEffectiveAuthenticationTypeReader>();
        var schemeSelector = new EffectiveAuthenticationSchemeSelector(authenticationTypeReader);

        services.AddAuthorization(a =>
        {
            // On-premises, "IsNotCloud" always succeeds.
            a.AddPolicy("IsNotCloud", builder => builder.RequireAssertion(_ => true));
        });

        services.AddSingleton<IAuthorizationPolicyProvider>(serviceProvider =>
            new EffectiveAuthorizationPolicyProvider(authenticationTypeReader, serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<AuthorizationOptions>>()));

        services.AddAuthentication(a =>
            {
                a.DefaultScheme = ServerAuthenticationSchemes.AuthenticationTypeSelector;
                a.DefaultAuthenticateScheme = ServerAuthenticationSchemes.AuthenticationTypeSelector;
                a.DefaultChallengeScheme = ServerAuthenticationSchemes.AuthenticationTypeSelector;
            })
            .AddPolicyScheme(ServerAuthenticationSchemes.AuthenticationTypeSelector, "Authentication type selector", a =>
            {
                // The selector is called per request and reads the effective type. That type must
                // be set before the first authenticated request, or Value throws.
                a.ForwardDefaultSelector = schemeSelector.Select;
            });

        services.AddCyveTorAuthenticationHandlers(container);
        services.AddMultiMethodAuthentication(container);
    }
}
