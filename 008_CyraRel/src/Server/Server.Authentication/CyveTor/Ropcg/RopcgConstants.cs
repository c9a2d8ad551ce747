/*
 * Collects the wire strings for password-grant token requests: the grant type value, the request
 * and response parameter names, the bearer token type and the error codes.
 */
namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;

public class RopcgContants
{
	public static class GrantTypes
	{
		public const string Password = "password";
	}

	public static class Parameters
	{
		public const string Token = "token";
		public const string Error = "error";
		public const string ErrorDescription = "error_description";
		public const string GrantType = "grant_type";
	}

	public static class TokenTypes
	{
		public const string Bearer = "Bearer";
	}

	public static class Errors
	{
		public const string InvalidRequest = "invalid_request";
		public const string InvalidGrant = "invalid_grant";
		public const string UnsupportedTokenType = "unsupported_token_type";
		public const string UnsupportedGrantType = "unsupported_grant_type";
	}
}
