/*
 * Checks each cookie principal against the cached user and answers cookie login and access-denied
 * challenges. ValidateAsync rejects the principal and signs it out when the user key or hash claim
 * is missing. It does the same when the transformed hash differs from the stored cookie secret or
 * when the user has a lock secret. The challenge handlers pick a status code or a browser redirect
 * by request kind.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor;

public class CookieValidator
{
    private readonly UserCache _userCache;

    public CookieValidator(UserCache userCache)
    {
        _userCache = userCache;
    }

    /// <summary>
    /// Returns without acting only when both claims exist, a cached user matches the key, its
    /// cookie secret equals the transformed claim and its lock secret is null.
    /// </summary>
    public async Task ValidateAsync(CookieValidatePrincipalContext context)
    {
        var userKeyClaim = context.Principal?.FindFirst(c => c.Type == ClaimTypes.NameIdentifier);
        if (userKeyClaim == null)
        {
            await SignOutAsync(context);
            return;
        }

        // Tokens issued before the hash claim was introduced must sign in again, rather than being trusted unchecked.
        var hashClaim = context.Principal?.FindFirst(c => c.Type == ClaimTypes.Hash);
        if (hashClaim == null)
        {
            await SignOutAsync(context);
            return;
        }

        // The claim value goes through EncryptionHelper.Encrypt before the comparison, so
        // CookieSecret must be stored in that transformed form, not as the raw claim value.
        var hash = EncryptionHelper.Encrypt(hashClaim.Value);
        var user = _userCache.GetByUserKey(userKeyClaim.Value);
        // A non-null LockSecret signs the user out even when the secret matches, so setting one
        // ends existing cookie sessions at their next validation.
        if (user == null || user.CookieSecret != hash || user.LockSecret != null)
        {
            await SignOutAsync(context);
        }
    }

    private async Task SignOutAsync(CookieValidatePrincipalContext context)
    {
        // RejectPrincipal drops the principal for the current request, and the sign-out also
        // clears the cookie so the client stops sending it.
        context.RejectPrincipal();
        await context.HttpContext.SignOutAsync(ServerAuthenticationSchemes.Cookies);
    }

    public async Task RedirectToLoginAsync(RedirectContext<CookieAuthenticationOptions> context)
    {
        // Script requests get a 401 plus a Location header instead of a redirect the client would
        // follow silently, while other API requests get a bare 401.
        if (ApiHelper.IsJavascriptRequest(context.Request))
        {
            context.Response.StatusCode = 401;
            var redirectUri = new Uri(context.RedirectUri);
            context.Response.Headers.Append("Location", redirectUri.AbsolutePath);
        }
        else if (ApiHelper.IsApiRequest(context.Request))
        {
            context.Response.StatusCode = 401;
        }
        else
        {
            context.Response.Redirect(context.RedirectUri);
        }

        await Task.FromResult(0);
    }

    public async Task RedirectToAccessDeniedAsync(RedirectContext<CookieAuthenticationOptions> context)
    {
        // Users who are authenticated but lack access get a bare 403, with no redirect, whatever
        // kind of request they made.
        context.Response.StatusCode = 403;
        await Task.FromResult(0);
    }
}
