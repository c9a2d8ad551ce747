/*
 * Sets up multi-method sign-in in two stages. RegisterMultiMethodAuthentication registers stores,
 * databases, token, usage and sign-in services in an Autofac ContainerBuilder.
 * AddMultiMethodAuthentication then configures ASP.NET Core authentication and OpenIddict, and it
 * resolves stores, credentials, grant descriptors and the usage recorder from a built container,
 * so that container must come from the first stage. Bearer requests go through a policy scheme
 * that forwards either to the API-token handler or to OpenIddict validation, while browser
 * sessions use a sliding cookie. The OpenIddict server issues authorization-code, refresh and
 * custom-grant tokens, signed and encrypted with keys from MultiMethodCredentials.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Server.Mcp;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Validation;
using Microsoft.AspNetCore.Authentication;
using Oblatix.CyveTor.Server.Security.SecurityTypes;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class MultiMethodAuthenticationConfigurationExtensions
{
    /// <summary>
    /// Registers each type listed here as a singleton except ApiClientService, which gets one
    /// instance per lifetime scope. Types also exposed as IDocumentDatabase or ICacheThings join
    /// those service collections, so anything resolving all implementations of them sees these.
    /// </summary>
    public static ContainerBuilder RegisterMultiMethodAuthentication(this ContainerBuilder builder)
    {
        // These three databases back the OpenIddict entity stores, which
        // AddMultiMethodAuthentication later hands to OpenIddict.
        builder.RegisterType<AuthApplicationDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<AuthAuthorizationDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<AuthTokenDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<AuthApplicationStore>().AsSelf().SingleInstance();
        builder.RegisterType<AuthAuthorizationStore>().AsSelf().SingleInstance();
        builder.RegisterType<AuthTokenStore>().AsSelf().SingleInstance();

        builder.RegisterType<ApiClientService>().AsSelf().InstancePerLifetimeScope();
        builder.RegisterType<ApiTokenDatabase>()
            .AsSelf()
            .As<IDocumentDatabase>()
            .SingleInstance();
        builder.RegisterType<ApiTokenHashIndex>()
            .AsSelf()
            .SingleInstance();
        builder.RegisterType<ApiTokenAuthenticator>()
            .AsSelf()
            .SingleInstance();
        builder.RegisterType<ApiTokenService>()
            .AsSelf()
            .SingleInstance();
        builder.RegisterType<ApiUsageDatabase>()
            .AsSelf()
            .As<IDocumentDatabase>()
            .SingleInstance();
        builder.RegisterType<ApiUsageRecorder>()
            .AsSelf()
            .SingleInstance();
        builder.RegisterType<MultiMethodCredentials>().AsSelf().SingleInstance();
        builder.RegisterType<AuthMethodRegistry>().AsSelf().SingleInstance();
        builder.RegisterType<PasswordSignInAttemptLimiter>()
            .AsSelf()
            .As<ICacheThings>()
            .SingleInstance();
        builder.RegisterType<AuthMethodRevocationHelper>().AsSelf().SingleInstance();
        builder.RegisterType<DirectoryAccountStateDatabase>()
            .AsSelf()
            .As<IDocumentDatabase>()
            .SingleInstance();
        // A single shared instance serves both as itself and as the IMultiMethodSignInRecorder
        // implementation.
        builder.RegisterType<DirectoryProfileSyncService>()
            .AsSelf()
            .As<IMultiMethodSignInRecorder>()
            .SingleInstance();
        builder.RegisterType<DirectoryProfileSyncScheduler>().AsSelf().SingleInstance();
        builder.RegisterType<UncheckedAccountStatusClearService>().AsSelf().SingleInstance();
        builder.RegisterType<AccountStatusRecheckService>()
            .AsSelf()
            .As<ICacheThings>()
            .SingleInstance();
        builder.RegisterType<MultiMethodSignInUserResolver>()
            .AsSelf()
            .As<IMultiMethodSignInUserResolver>()
            .SingleInstance();
        builder.RegisterType<MultiMethodSignInService>()
            .AsSelf()
            .As<IMultiMethodSignInService>()
            .SingleInstance();
        builder.RegisterType<MultiMethodCookieAuthenticationEvents>().AsSelf().SingleInstance();
        builder.RegisterType<MultiMethodSecurity>().AsSelf().SingleInstance();
        builder.RegisterType<MultiMethodTokenPruner>().AsSelf().SingleInstance();
        // Each sign-in method registers its own services; the Entra method also has a matching
        // AddEntraMethod call in the service-collection stage.
        builder.RegisterPasswordMethod();
        builder.RegisterWindowsMethod();
        builder.RegisterEntraMethod();
        return builder;
    }

    /// <summary>
    /// Must run with the container built from RegisterMultiMethodAuthentication, because the
    /// factories, handlers and options callbacks below resolve their services from it.
    /// </summary>
    public static void AddMultiMethodAuthentication(
        this IServiceCollection services,
        IContainer container)
    {
        // The scope authorization handler and result handler live in the service collection, not
        // in the Autofac container.
        services.AddSingleton<IAuthorizationHandler, MultiMethodScopeAuthorizationHandler>();
        services.AddSingleton<IAuthorizationMiddlewareResultHandler>(
            new MultiMethodScopeAuthorizationMiddlewareResultHandler());
        services
            .AddAuthentication()
            .AddPolicyScheme("MultiMethodBearer", null, options =>
            {
                // The selector runs for every request that uses MultiMethodBearer, so
                // authenticate, challenge and forbid calls are all forwarded to the scheme name
                // Select returns.
                options.ForwardDefaultSelector = MultiMethodBearerSchemeSelector.Select;
            })
            .AddScheme<AuthenticationSchemeOptions, ApiTokenAuthenticationHandler>(
                "MultiMethodApiToken",
                _ =>
                {
                })
            .AddCookie("MultiMethodCookies", options =>
            {
                options.Cookie.Name = "CyveTor.Session";
                // Lax sends the cookie on top-level cross-site navigations but not on cross-site
                // subrequests.
                options.Cookie.SameSite = SameSiteMode.Lax;
                // The cookie gets the Secure flag only when the request itself arrived over HTTPS.
                options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                options.ExpireTimeSpan = TimeSpan.FromDays(30);
                // With sliding expiration the 30-day window is renewed by a request made after
                // more than half of it has passed.
                options.SlidingExpiration = true;
                // An unauthenticated challenge redirects to /sign-in, with the original path in
                // the returnUrl query parameter.
                options.LoginPath = "/sign-in";
                options.ReturnUrlParameter = "returnUrl";
                // The cookie handler resolves the events type from the request services instead of
                // using its own default events instance.
                options.EventsType = typeof(MultiMethodCookieAuthenticationEvents);
            });

        services.AddEntraMethod(container);

        // These factories return the Autofac singletons, so OpenIddict and the Autofac container
        // share one store instance per entity type.
        services.AddSingleton<IOpenIddictApplicationStore<AuthApplication>>(_ => container.Resolve<AuthApplicationStore>());
        services.AddSingleton<IOpenIddictAuthorizationStore<AuthAuthorization>>(_ => container.Resolve<AuthAuthorizationStore>());
        services.AddSingleton<IOpenIddictTokenStore<AuthToken>>(_ => container.Resolve<AuthTokenStore>());

        services.AddOpenIddict()
            .AddCore(options =>
            {
                options.SetDefaultApplicationEntity<AuthApplication>()
                    .SetDefaultAuthorizationEntity<AuthAuthorization>()
                    .SetDefaultTokenEntity<AuthToken>()
                    .ReplaceApplicationManager<AuthApplication, AuthApplicationManager>()
                    .ReplaceAuthorizationManager<AuthAuthorization, AuthAuthorizationManager>()
                    .ReplaceTokenManager<AuthToken, AuthTokenManager>();
            })
            .AddServer(options =>
            {
                // "/connect/authorize".TrimStart('/') yields "connect/authorize", which matches
                // the relative form of the other two endpoint URIs.
                options.SetAuthorizationEndpointUris(
                        "/connect/authorize".TrimStart('/'))
                    .SetTokenEndpointUris("connect/token")
                    .SetRevocationEndpointUris("connect/revoke");
                // Adds cyvetor_auth_methods_endpoint to the discovery document, holding the
                // absolute URL GetAbsoluteUrl builds for /.well-known/auth-methods from the
                // current request. If no HTTP request is attached, the handler throws, so the
                // discovery request fails.
                options.AddEventHandler<OpenIddictServerEvents.HandleConfigurationRequestContext>(b =>
                {
                    b.UseInlineHandler(context =>
                    {
                        HttpRequest request = context.Transaction.GetHttpRequest()
                            ?? throw new InvalidOperationException(
                                "The discovery request has no HTTP request.");
                        context.Metadata["cyvetor_auth_methods_endpoint"] =
                            request.GetAbsoluteUrl("/.well-known/auth-methods");
                        return ValueTask.CompletedTask;
                    });
                });
                options.AddEventHandler<OpenIddictServerEvents.ApplyTokenResponseContext>(b =>
                {
                    b.UseInlineHandler(context =>
                    {
                        // Usage is recorded only for successful token responses whose request
                        // names a client; error responses and requests without client_id are
                        // skipped.
                        if (context.Response.Error is null &&
                            context.Request?.ClientId is { } clientId)
                        {
                            container.Resolve<ApiUsageRecorder>().RecordClient(clientId);
                        }

                        return ValueTask.CompletedTask;
                    });
                });
                options.RegisterScopes(
                    "cyvetor.api",
                    "mcp:tools",
                    OpenIddictConstants.Scopes.OpenId,
                    OpenIddictConstants.Scopes.Profile);
                // Scope and resource validation are switched off and resource permissions ignored,
                // so requested scopes and resources are not rejected by these built-in checks.
                options.DisableScopeValidation();
                options.DisableResourceValidation();
                options.IgnoreResourcePermissions();
                // PKCE is mandatory for the code flow. Removing the plain method below leaves only
                // hashed challenge methods, so a request with code_challenge_method=plain is
                // refused.
                options.AllowAuthorizationCodeFlow()
                    .AllowRefreshTokenFlow()
                    .RequireProofKeyForCodeExchange();
                options.Configure(serverOptions =>
                {
                    serverOptions.CodeChallengeMethods.Remove(
                        OpenIddictConstants.CodeChallengeMethods.Plain);
                });

                // Each TokenGrantDescriptor registered in the container becomes an allowed custom
                // grant type, passed through exactly as given.
                IEnumerable<TokenGrantDescriptor> tokenGrants = container.Resolve<IEnumerable<TokenGrantDescriptor>>();
                foreach (var grant in tokenGrants)
                {
                    options.AllowCustomFlow(grant.GrantType);
                }

                // Access tokens last 10 minutes and refresh tokens 30 days. Because the reuse
                // leeway equals the full refresh lifetime, OpenIddict's own leeway does not reject
                // a redeemed refresh token before it expires.
                var refreshTokenLifetime = TimeSpan.FromDays(30);
                options.SetAccessTokenLifetime(TimeSpan.FromMinutes(10))
                    .SetRefreshTokenLifetime(refreshTokenLifetime)
                    .SetRefreshTokenReuseLeeway(refreshTokenLifetime);
                // Ordered 500 before ValidateTokenEntry, so RefreshTokenReuseValidator runs before
                // OpenIddict checks the stored token entry.
                options.AddEventHandler<OpenIddictServerEvents.ValidateTokenContext>(b =>
                {
                    b.UseScopedHandler<RefreshTokenReuseValidator>()
                        .SetOrder(OpenIddictServerHandlers.Protection.ValidateTokenEntry.Descriptor.Order - 500);
                });
                // Ordered after GenerateRefreshToken, so the new refresh token already exists when
                // RefreshTokenReplacementRecorder runs.
                options.AddEventHandler<OpenIddictServerEvents.ProcessSignInContext>(b =>
                {
                    b.UseScopedHandler<RefreshTokenReplacementRecorder>()
                        .SetOrder(OpenIddictServerHandlers.GenerateRefreshToken.Descriptor.Order + 500);
                });
                // Ordered after the built-in RevokeToken step, so RefreshTokenReplacementRevoker
                // runs once the presented token has been handled.
                options.AddEventHandler<OpenIddictServerEvents.HandleRevocationRequestContext>(b =>
                {
                    b.UseScopedHandler<RefreshTokenReplacementRevoker>()
                        .SetOrder(OpenIddictServerHandlers.Revocation.RevokeToken.Descriptor.Order + 500);
                });
                // Refresh tokens are stored server side, and clients receive only a reference
                // identifier.
                options.UseReferenceRefreshTokens();
                options.AddEventHandler<OpenIddictServerEvents.GenerateTokenContext>(b =>
                {
                    // Ordered before CreateTokenEntry, this handler turns off entry creation for
                    // access and identity tokens. A refresh request that issues both an access and
                    // a refresh token therefore stores an entry only for the refresh token.
                    b.SetOrder(OpenIddictServerHandlers.Protection.CreateTokenEntry.Descriptor.Order - 500)
                        .UseInlineHandler(context =>
                    {
                        if (context.TokenType is "urn:ietf:params:oauth:token-type:access_token" or "urn:ietf:params:oauth:token-type:id_token")
                        {
                            context.CreateTokenEntry = false;
                        }

                        return ValueTask.CompletedTask;
                    });
                });
                // Server and validation both use ASP.NET Core Data Protection, so the local
                // validation handler below can read tokens issued here.
                options.UseDataProtection();
                options.Configure(serverOptions =>
                {
                    // Keys are read from the MultiMethodCredentials singleton when the server
                    // options are built. Signing uses RSA with SHA-256, and encryption wraps keys
                    // with RSA-OAEP and encrypts content with AES-256-CBC-HMAC-SHA512.
                    MultiMethodCredentialKeys keys =
                        container.Resolve<MultiMethodCredentials>().Keys;
                    serverOptions.SigningCredentials.Add(
                        new SigningCredentials(keys.SigningKey, SecurityAlgorithms.RsaSha256));
                    serverOptions.EncryptionCredentials.Add(
                        new EncryptingCredentials(
                            keys.EncryptionKey,
                            SecurityAlgorithms.RsaOAEP,
                            SecurityAlgorithms.Aes256CbcHmacSha512));
                });
                // Passthrough hands validated authorize and token requests on to the application's
                // own endpoints. With the transport security requirement disabled, plain HTTP
                // requests are accepted.
                options.UseAspNetCore()
                    .EnableAuthorizationEndpointPassthrough()
                    .EnableTokenEndpointPassthrough()
                    .DisableTransportSecurityRequirement();
            })
            .AddValidation(options =>
            {
                options.AddEventHandler<OpenIddictValidationEvents.ProcessChallengeContext>(b =>
                {
                    // Ordered before AttachCustomChallengeParameters, so these parameters are
                    // already set when that handler adds custom parameters to the challenge. For
                    // an MCP request, the challenge then carries the resource metadata URL and
                    // scope mcp:tools.
                    b.SetOrder(OpenIddictValidationHandlers.AttachCustomChallengeParameters.Descriptor.Order - 500)
                    .UseInlineHandler(context =>
                {
                    HttpRequest? request = context.Transaction.GetHttpRequest();
                    if (request is not null && request.IsMcpRequest())
                    {
                        context.Parameters["resource_metadata"] =
                            request.GetMcpResourceMetadataUrl();
                        context.Parameters["scope"] = "mcp:tools";
                    }

                    return ValueTask.CompletedTask;
                });
                });
                // Tokens are validated against this application's own server configuration and
                // keys, without calling a remote introspection endpoint.
                options.UseLocalServer();
                options.UseDataProtection();
                options.UseAspNetCore();
            });
    }
}
