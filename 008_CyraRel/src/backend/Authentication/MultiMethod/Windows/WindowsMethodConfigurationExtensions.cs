using Autofac;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

/// <summary>Wires up Windows account authentication.</summary>
/// <remarks>
/// The provider describes the method like any other family. The negotiate grant handler signs the
/// browser in from its Windows identity and issues a token at once.
/// </remarks>
public static class WindowsMethodConfigurationExtensions
{
   /// <summary>Registers the Windows account authentication method.</summary>
   public static ContainerBuilder RegisterWindowsMethod(this ContainerBuilder builder)
   {
      // The status check is read once from a settings snapshot when first resolved. The single
      // instance does not see later settings changes.
      builder.Register(c =>
             WindowsAccountStatusCheck.Read(c.Resolve<Oblatix.CyveTor.Shared.AppSettings.GlobalAppSettings>().GetSnapshot()))
         .SingleInstance();

      builder.RegisterType<WindowsAuthMethodProvider>().As<IAuthMethodProvider>().SingleInstance();

      builder.RegisterType<SwitchWindowsAccountCheckService>().AsSelf().SingleInstance();

      builder.RegisterType<WindowsSignInIdentityService>().As<IWindowsSignInIdentityService>().SingleInstance();

      // Resolving the handler as itself or as ITokenGrantHandler gives the same single instance.
      builder.RegisterType<WindowsNegotiateGrantHandler>().AsSelf().As<ITokenGrantHandler>().SingleInstance();
      // This string must stay equal to WindowsNegotiateGrantType.
      builder.RegisterInstance(new TokenGrantDescriptor("urn:cyvetor:windows-negotiate"));

      return builder;
   }
}

/// <summary>Signs a Windows account in from its logged-in channel.</summary>
/// <remarks>
/// The request arrives with the Windows identity of the browser already established; an unauthenticated
/// request is answered with a challenge.
/// </remarks>
public class WindowsNegotiateGrantHandler : ITokenGrantHandler
{
   /// <summary>The grant type the browser asks for with.</summary>
   public const string WindowsNegotiateGrantType = "urn:cyvetor:windows-negotiate";

   /// <summary>
   /// The message shown when the account has a usable channel but is not one of the server's active users.
   /// </summary>
   private const string RefusedAccountDescription = "The Windows account cannot sign in to this server.";

   private readonly IWindowsSignInIdentityService _identityService;
   private readonly IMultiMethodSignInUserResolver _signInUserResolver;
   private readonly IMultiMethodSignInRecorder _signInRecorder;
   private readonly ILogger<WindowsNegotiateGrantHandler> _logger;

   /// <inheritdoc cref="WindowsNegotiateGrantHandler"/>
   public WindowsNegotiateGrantHandler(IWindowsSignInIdentityService identityService, IMultiMethodSignInUserResolver signInUserResolver,
                                       IMultiMethodSignInRecorder signInRecorder, ILogger<WindowsNegotiateGrantHandler> logger)
   {
      _identityService = identityService;
      _signInUserResolver = signInUserResolver;
      _signInRecorder = signInRecorder;
      _logger = logger;
   }

   /// <inheritdoc />
   public string GrantType => WindowsNegotiateGrantType;

   /// <inheritdoc />
   public async Task<IResult> HandleGrantAsync(HttpContext context, OpenIddictRequest request)
   {
      var identityResult = await _identityService.AuthenticateAsync(context).ConfigureAwait(false);

      if (identityResult.Status == WindowsSignInIdentityStatus.Unavailable)
         return TokenGrants.InvalidGrant("Windows sign-in is not enabled on this server.");

      if (identityResult.Status == WindowsSignInIdentityStatus.InvalidIdentity)
         return TokenGrants.InvalidGrant("The Windows account name format is not supported.");

      if (identityResult.Status == WindowsSignInIdentityStatus.ChallengeRequired)
         return Results.Challenge(null, ["Windows"]);

      // An unrecognised status throws, so a new status cannot fall through to sign-in.
      if (identityResult.Status != WindowsSignInIdentityStatus.Succeeded)
         throw new InvalidOperationException($"Unknown Windows sign-in identity status: {identityResult.Status}.");

      var identity = identityResult.Identity.MustNotBeNull();

      var resolvedUser = await _signInUserResolver.ResolveOrCreateAsync(identity, context.RequestAborted).ConfigureAwait(false);

      // Missing, deleted and inactive users all get the same description. The reason appears only
      // in the log.
      if (resolvedUser is null || resolvedUser.Deleted || resolvedUser.ActiveStatus != UserActiveStatus.Active)
      {
         if (resolvedUser is null)
            _logger.LogWarning("Windows negotiate sign-in for SID {Sid} did not resolve to a user; the sign-in is refused.", identity.ExternalKey);
         else
            _logger.LogWarning("Windows negotiate sign-in for SID {Sid} resolved to user {UserId} with status {Status}; the sign-in is refused.", identity.ExternalKey,
               resolvedUser.UserId, resolvedUser.ActiveStatus);

         return TokenGrants.InvalidGrant(RefusedAccountDescription);
      }

      var user = await _signInRecorder.RecordSuccessfulSignInAsync(resolvedUser.UserId, "windows", identity.ExternalKey, context.RequestAborted).ConfigureAwait(false);

      // A null from the recorder is refused with the same description as an inactive user.
      if (user is null)
         return TokenGrants.InvalidGrant(RefusedAccountDescription);

      // The ExternalKey passed here is the value logged above as the SID.
      return TokenGrants.SignIn(user, identity.ExternalKey, "windows", request);
   }
}
