using Microsoft.AspNetCore.Authentication;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    /// <summary>
    /// Options for RopcgAuthenticationHandler; it adds nothing to the base scheme options.
    /// </summary>
    public class RopcgAuthenticationOptions : AuthenticationSchemeOptions
    {
    }
}
