/*
 * Error codes attached to API token validation failures.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public static class ApiTokenErrorCodes {
  public static readonly string NameInUse = "ApiTokens/NameInUse";
}
