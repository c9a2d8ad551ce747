/*
 * Names the two API usage kinds as strings; Token matches ApiTokenAuthMethod.Type.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

public static class ApiUsageTypes
{
    public const string Token = "token";
    public const string Client = "client";
}
