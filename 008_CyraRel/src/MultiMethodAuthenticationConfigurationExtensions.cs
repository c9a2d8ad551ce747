/*
 * Sets up the server's multi-method sign-in in two passes: an Autofac registration of the
 * databases, stores, token services and per-method sign-in parts, then an ASP.NET Core pass that
 * adds authentication schemes and OpenIddict. The Autofac container must be built before
 * AddMultiMethodAuthentication runs, because the OpenIddict stores, the usage recorder, the grant
 * descriptors and the credential keys are resolved from it. Bearer requests pass through a policy
 * scheme that forwards to either the API token handler or OpenIddict validation, while browser
 * sessions use the cookie scheme. MultiMethodClientPermissions builds a client's permission list
 * from the same grant descriptors the server allows as custom flows.
 */
using Autofac;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Server.Mcp;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Validation.AspNetCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static OpenIddict.Server.OpenIddictServerEvents;
using static OpenIddict.Server.OpenIddictServerHandlers;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class MultiMethodAuthenticationConfigurationExtensions
{
	/// <summary>
	/// Every type here is a single instance except ApiClientService, which is one per lifetime
	/// scope. Types also registered As&lt;IDocumentDatabase&gt; appear in any resolved collection
	/// of that interface. The builder is returned for chaining.
	/// </summary>
	public static ContainerBuilder RegisterMultiMethodAuthentication(this ContainerBuilder builder)
	{
		builder.RegisterType<AuthApplicationDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<AuthAuthorizationDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<AuthTokenDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<AuthApplicationStore>().AsSelf().SingleInstance();
		builder.RegisterType<AuthAuthorizationStore>().AsSelf().SingleInstance();
		builder.RegisterType<AuthTokenStore>().AsSelf().SingleInstance();
		builder.RegisterType<ApiClientService>().AsSelf().InstancePerLifetimeScope();
		builder.RegisterType<ApiTokenDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<ApiTokenHashIndex>().AsSelf().SingleInstance();
		builder.RegisterType<ApiTokenAuthenticator>().AsSelf().SingleInstance();
		builder.RegisterType<ApiTokenService>().AsSelf().SingleInstance();
		builder.RegisterType<ApiUsageDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();
		builder.RegisterType<ApiUsageRecorder>().AsSelf().SingleInstance();
		builder.RegisterType<MultiMethodCredentialKeyStore>().AsSelf().SingleInstance();
		builder.RegisterType<AuthMethodRegistry>().AsSelf().SingleInstance();

		// Together with AccountStatusRecheckService below, this limiter is also exposed as
		// ICacheThings, so a consumer of that interface reaches the same singleton.
		builder.RegisterType<PasswordSignInAttemptLimiter>().AsSelf().As<ICacheThings>().SingleInstance();
		builder.RegisterType<AuthMethodRevocationHelper>().AsSelf().SingleInstance();
		builder.RegisterType<DirectoryAccountStateDatabase>().AsSelf().As<IDocumentDatabase>().SingleInstance();

		// Anything that depends on IMultiMethodSignInRecorder receives this same profile sync
		// singleton.
		builder.RegisterType<DirectoryProfileSyncService>().AsSelf().As<IMultiMethodSignInRecorder>().SingleInstance();
		builder.RegisterType<DirectoryProfileSyncScheduler>().AsSelf().SingleInstance();
		builder.RegisterType<UncheckedAccountStatusClearService>().AsSelf().SingleInstance();
		builder.RegisterType<AccountStatusRecheckService>().AsSelf().As<ICacheThings>().SingleInstance();
		builder.RegisterType<MultiMethodSignInUserResolver>().AsSelf().As<IMultiMethodSignInUserResolver>().SingleInstance();
		builder.RegisterType<MultiMethodSignInService>().AsSelf().As<IMultiMethodSignInService>().SingleInstance();
		builder.RegisterType<MultiMethodCookieAuthenticationEvents>().AsSelf().SingleInstance();
		builder.RegisterType<MultiMethodSecurity>().AsSelf().SingleInstance();

		builder.RegisterType<MultiMethodTokenPruner>().AsSelf().SingleInstance();
		// Each sign-in method adds its own registrations through its own extension.
		builder.RegisterPasswordMethod();
		builder.RegisterWindowsMethod();
		builder.RegisterEntraMethod();

		return builder;
	}

	/// <summary>
	/// The container argument must already be built, since handlers and option callbacks resolve
	/// services from it.
	/// </summary>
	public static void AddMultiMethodAuthentication(this IServiceCollection services, IContainer container)
	{
		services.AddSingleton<IAuthorizationHandler, MultiMethodScopeAuthorizationHandler>();
		// This result handler is constructed here directly, not resolved from either container.
		services.AddSingleton<IAuthorizationMiddlewareResultHandler>(new MultiMethodScopeAuthorizationMiddlewareResultHandler());

		services.AddAuthentication()
		.AddPolicyScheme("MultiMethodBearer", displayName: null, options =>
		{
			// The choice is made on every request; see MultiMethodBearerSchemeSelector.Select.
			options.ForwardDefaultSelector = MultiMethodBearerSchemeSelector.Select;
		})
		.AddScheme<AuthenticationSchemeOptions, Authentication.MultiMethod.ApiTokens.ApiTokenAuthenticationHandler>(
		"MultiMethodApiToken", options => { })
		.AddCookie("MultiMethodCookies", options =>
		{
			options.Cookie.Name = "CyveTor.Session";
			options.Cookie.SameSite = SameSiteMode.Lax;
			options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
			// With sliding expiration, the cookie handler reissues the ticket once more than half
			// of the 30 days has passed, so a session in use keeps extending.
			options.ExpireTimeSpan = TimeSpan.FromDays(30);
			options.SlidingExpiration = true;
			options.LoginPath = "/sign-in";
			options.ReturnUrlParameter = "returnUrl";
			// The cookie handler resolves its events object of this type from request services
			// instead of creating one itself.
			options.EventsType = typeof(MultiMethodCookieAuthenticationEvents);
		});

		services.AddEntraMethod(container);

		// These factories hand OpenIddict the Autofac singletons, so both containers share the
		// same store instances.
		services.AddSingleton<IOpenIddictApplicationStore<AuthApplication>>(a => container.Resolve<AuthApplicationStore>());
		services.AddSingleton<IOpenIddictAuthorizationStore<AuthAuthorization>>(a => container.Resolve<AuthAuthorizationStore>());
		services.AddSingleton<IOpenIddictTokenStore<AuthToken>>(a => container.Resolve<AuthTokenStore>());

		services.AddOpenIddict()
		.AddCore(a =>
		{
			a.SetDefaultApplicationEntity<AuthApplication>()
			 .SetDefaultAuthorizationEntity<AuthAuthorization>()
			 .SetDefaultTokenEntity<AuthToken>()
			 .ReplaceApplicationManager<AuthApplication, AuthApplicationManager>()
			 .ReplaceAuthorizationManager<AuthAuthorization, AuthAuthorizationManager>()
			 .ReplaceTokenManager<AuthToken, AuthTokenManager>();
		})
		.AddServer(a =>
		{
			// TrimStart turns "/connect/authorize" into "connect/authorize", the same relative
			// form as the token and revocation paths.
			a.SetAuthorizationEndpointUris("/connect/authorize".TrimStart('/'))
			 .SetTokenEndpointUris("connect/token")
			 .SetRevocationEndpointUris("connect/revoke");

			a.AddEventHandler<HandleConfigurationRequestContext>(i => i.UseInlineHandler(c =>
			{
				var request = c.Transaction.GetHttpRequest() ?? throw new InvalidOperationException("The discovery request has no HTTP request.");
				// The discovery document gains an absolute URL built from the current request, so
				// its host follows whatever host the client called.
				c.Metadata["cyvetor_auth_methods_endpoint"] = request.GetAbsoluteUrl("/.well-known/auth-methods");

				return ValueTask.CompletedTask;
			}));

			a.AddEventHandler<ApplyTokenResponseContext>(n => n.UseInlineHandler(c =>
			{
				// Usage is recorded only for successful token responses whose request carried a
				// client id; error responses and requests without client_id are skipped.
				if (c.Response.Error is null && c.Request?.ClientId is { } clientId)
				{
					var apiUsageRecorder = container.Resolve<ApiUsageRecorder>();
					apiUsageRecorder.RecordClient(clientId);
				}

				return ValueTask.CompletedTask;
			}));

			a.RegisterScopes(
			"cyvetor.api",
			"mcp:tools",
			Scopes.OpenId,
			Scopes.Profile
			);

			// The scopes above are registered, yet requested scopes and resources are not checked
			// against them.
			a.DisableScopeValidation();
			a.DisableResourceValidation();
			a.IgnoreResourcePermissions();
			a.AllowAuthorizationCodeFlow().AllowRefreshTokenFlow().RequireProofKeyForCodeExchange();
			// Removing Plain means a client using PKCE cannot send the unhashed challenge method.
			a.Configure(a => a.CodeChallengeMethods.Remove(CodeChallengeMethods.Plain));

			// Each descriptor's grant type becomes an allowed flow;
			// MultiMethodClientPermissions.Create uses the same descriptors to grant clients the
			// matching permissions.
			foreach (var grant in container.Resolve<IEnumerable<TokenGrantDescriptor>>())
			{
				a.AllowCustomFlow(grant.GrantType);
			}

			var refreshTokenLifetime = TimeSpan.FromDays(30);

			// The reuse leeway equals the full 30-day lifetime, so OpenIddict accepts a redeemed
			// refresh token again for as long as it lives; reuse handling is left to the validator
			// below.
			a.SetAccessTokenLifetime(TimeSpan.FromMinutes(10))
			 .SetRefreshTokenLifetime(refreshTokenLifetime)
			 .SetRefreshTokenReuseLeeway(refreshTokenLifetime);

			// Order minus 500 puts this handler ahead of OpenIddict's built-in token entry
			// validation.
			a.AddEventHandler<ValidateTokenContext>(s =>
			s.UseScopedHandler<RefreshTokenReuseValidator>()
			 .SetOrder(Protection.ValidateTokenEntry.Descriptor.Order - 500));

			// Plus 500 runs it after the refresh token has been generated during sign-in.
			a.AddEventHandler<ProcessSignInContext>(t =>
			t.UseScopedHandler<RefreshTokenReplacementRecorder>()
			 .SetOrder(GenerateRefreshToken.Descriptor.Order + 500));

			// Plus 500 runs it after OpenIddict's own revocation of the presented token.
			a.AddEventHandler<HandleRevocationRequestContext>(u =>
			u.UseScopedHandler<RefreshTokenReplacementRevoker>()
			 .SetOrder(Revocation.RevokeToken.Descriptor.Order + 500));

			// Clients receive a reference identifier for refresh tokens while the payload is kept
			// in the token store.
			a.UseReferenceRefreshTokens();

			a.AddEventHandler<GenerateTokenContext>(x =>
			{
				_ = x.SetOrder(Protection.CreateTokenEntry.Descriptor.Order - 500)
					.UseInlineHandler(c =>
					{
						// Access and identity tokens get no token store entry; other types such as
						// authorization codes and refresh tokens still do. The handler must run
						// before CreateTokenEntry, hence minus 500.
						if (c.TokenType is "urn:ietf:params:oauth:token-type:access_token" or "urn:ietf:params:oauth:token-type:id_token")
						{
							c.CreateTokenEntry = false;
						}

						return ValueTask.CompletedTask;
					});
			});

			a.UseDataProtection();
			a.Configure(by =>
			{
				// Keys come from the credential key store: RSA SHA-256 for signing, RSA-OAEP key
				// wrapping with AES-256-CBC-HMAC-SHA512 content encryption.
				var keys = container.Resolve<MultiMethodCredentialKeyStore>().Keys;

				by.SigningCredentials.Add(new Microsoft.IdentityModel.Tokens.SigningCredentials(keys.SigningKey, SecurityAlgorithms.RsaSha256));
				by.EncryptionCredentials.Add(new Microsoft.IdentityModel.Tokens.EncryptingCredentials(keys.EncryptionKey, SecurityAlgorithms.RsaOAEP, SecurityAlgorithms.Aes256CbcHmacSha512));
			});
			// Passthrough hands authorize and token requests to the application's own endpoints,
			// and plain HTTP is accepted.
			a.UseAspNetCore().EnableAuthorizationEndpointPassthrough().EnableTokenEndpointPassthrough().DisableTransportSecurityRequirement();
		})
		.AddValidation(a =>
		{
			// Runs before AttachCustomChallengeParameters so the two parameters set here go into
			// the challenge sent for MCP requests.
			a.AddEventHandler<OpenIddict.Validation.OpenIddictValidationEvents.ProcessChallengeContext>(d => d.SetOrder(OpenIddict.Validation.OpenIddictValidationHandlers.AttachCustomChallengeParameters.Descriptor.Order - 500)
																	.UseInlineHandler(c =>
																	{
																		var request = c.Transaction.GetHttpRequest();

																		if (request is not null && request.IsMcpRequest())
																		{
																			c.Parameters["resource_metadata"] = request.GetMcpResourceMetadataUrl();
																			c.Parameters["scope"] = "mcp:tools";
																		}

																		return ValueTask.CompletedTask;
																	}));
			// Tokens are checked against the server configured above in the same process.
			a.UseLocalServer();
			a.UseDataProtection();
			a.UseAspNetCore();
		});
	}
}

public static class MultiMethodBearerSchemeSelector
{
	public static string Select(HttpContext context)
	{
		// A request that yields any API token value goes to "MultiMethodApiToken"; when none is
		// found, OpenIddict validation handles it.
		return context.Request.GetApiTokenValue() is null
			? OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme
			: "MultiMethodApiToken";
	}
}

public static class MultiMethodClientPermissions
{
	/// <summary>
	/// The fixed base list is followed by one grant-type permission per descriptor; a descriptor
	/// with grant type "x" adds "gt:x". Duplicate grant types are kept, not merged.
	/// </summary>
	public static IReadOnlyList<string> Create(IEnumerable<TokenGrantDescriptor> grants)
	{
		List<string> permissions =
		[
			Permissions.Endpoints.Authorization,
			Permissions.Endpoints.Token,
			Permissions.Endpoints.Revocation,
			Permissions.GrantTypes.AuthorizationCode,
			Permissions.GrantTypes.RefreshToken,
			Permissions.ResponseTypes.Code,
			Permissions.Scopes.Profile,
			"scp:cyvetor.api",
			"scp:mcp:tools",
		];

		permissions.AddRange(grants.Select(a => Permissions.Prefixes.GrantType + a.GrantType));

		return [.. permissions];
	}

}
