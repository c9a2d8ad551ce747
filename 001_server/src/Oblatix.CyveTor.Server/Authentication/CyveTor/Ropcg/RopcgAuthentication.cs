/*
 * Adds the Ropcg handler to an authentication builder under the OAuth scheme name, with options
 * set by the caller's callback.
 */
using System;
using Microsoft.AspNetCore.Authentication;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

public static class RopcgAuthentication
{
    public static AuthenticationBuilder AddRopcgAuthentication(this AuthenticationBuilder builder, Action<RopcgAuthenticationOptions> configureOptions)
    {
        return builder.AddScheme<RopcgAuthenticationOptions, RopcgAuthenticationHandler>(ServerAuthenticationSchemes.OAuth, configureOptions);
    }
}
