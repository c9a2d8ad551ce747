/*
 * Declares how a Windows sign-in identity is resolved from an HTTP request.
 */
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public interface IWindowsSignInIdentityService
{
    Task<WindowsSignInIdentityResult> AuthenticateAsync(HttpContext context);
}
