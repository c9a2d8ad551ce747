/*
 * Registers the Entra sign-in parts in Autofac as singletons and hooks the "MultiMethodEntra"
 * OpenID Connect scheme into ASP.NET Core authentication. RegisterEntraMethod runs on the
 * ContainerBuilder first. AddEntraMethod then takes the built container and hands its configurator
 * and change token source to the options system. The options system therefore fills and reloads
 * the scheme's options through the same instances the rest of the container uses, not through the
 * scheme's own empty delegate.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

/// <summary>
/// Autofac and DI wiring for the Microsoft Entra sign-in method.
/// </summary>
public static class EntraMethodConfigurationExtensions
{
    public static ContainerBuilder RegisterEntraMethod(this ContainerBuilder builder)
    {
        builder.RegisterType<EntraInstance>().SingleInstance();
        builder.RegisterType<EntraAuthMethodProvider>().As<IAuthMethodProvider>().AsSelf().SingleInstance();
        builder.RegisterType<EntraOpenIdConnectEvents>().AsSelf().SingleInstance();
        builder.RegisterType<EntraOpenIdConnectOptionsConfigurator>().AsSelf().SingleInstance();
        builder.RegisterType<EntraOpenIdConnectOptionsChangeTokenSource>().AsSelf().SingleInstance();
        builder.RegisterType<EntraSignInIdentityService>().AsSelf().SingleInstance();
        builder.RegisterType<EntraTokenValidationService>().AsSelf().SingleInstance();
        // Registered both as a grant handler and as itself, so it can be injected either way.
        builder.RegisterType<EntraTokenExchangeGrantHandler>().As<ITokenGrantHandler>().AsSelf().SingleInstance();
        builder.RegisterInstance(new TokenGrantDescriptor("urn:cyvetor:entra-token-exchange"));
        return builder;
    }

    public static void AddEntraMethod([DisallowNull] this IServiceCollection services,
        [DisallowNull] IContainer container)
    {
        // The scheme name must match the name checked by the configurator and reported by the
        // change token source, or their options never apply to it.
        services.AddAuthentication().AddOpenIdConnect("MultiMethodEntra", _ =>
        {
            // Everything is configured elsewhere, configure the scheme from the settings, and
            // respond to settings changes by reloading.
        });

        // The factories resolve from the Autofac container, so each options interface gets the
        // container's single instance.
        services.AddSingleton<IConfigureOptions<OpenIdConnectOptions>>(
            _ => container.Resolve<EntraOpenIdConnectOptionsConfigurator>());
        services.AddSingleton<IOptionsChangeTokenSource<OpenIdConnectOptions>>(
            _ => container.Resolve<EntraOpenIdConnectOptionsChangeTokenSource>());
    }
}
