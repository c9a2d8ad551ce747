/*
 * Names the API token sign-in method with one shared string constant.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public static class ApiTokenAuthMethod
{
    public const string Type = "token";
}
