/*
 * Holds the error codes attached to validation failures for rejected API client names and redirect
 * URIs.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

public static class ApiClientErrorCodes
{
    public static readonly string NameInUse = "ApiClients/NameInUse";
    public static readonly string RedirectUriInvalid = "ApiClients/RedirectUriInvalid";
}
