/*
 * Builds a read-only view of an API client from a stored application. It throws when the client id
 * or display name is null and treats missing redirect URIs as an empty list.
 */
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Shared;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

public record ApiClient(string ClientId, string Name, ApiClientType Type, IReadOnlyList<string> RedirectUris)
{
    public static ApiClient Create(AuthApplication application)
    {
        return new ApiClient(
            application.ClientId.MustNotBeNull(),
            application.DisplayName.MustNotBeNull(),
            ReadType(application),
            application.RedirectUris ?? []);
    }

    /// <summary>
    /// Maps the stored application type to Web or Native; any other value, null included, throws,
    /// so callers stop on an unrecognised application.
    /// </summary>
    public static ApiClientType ReadType(AuthApplication application)
    {
        return application.ApplicationType switch
        {
            OpenIddictConstants.ApplicationTypes.Web => ApiClientType.Web,
            OpenIddictConstants.ApplicationTypes.Native => ApiClientType.Native,
            _ => throw new InvalidOperationException($"Application {application.ClientId} has an unknown type '{application.ApplicationType}'."),
        };
    }
}
