/*
 * Builds a SystemEnvironment from request headers whose names start with "CyveTor-Env-". Each
 * header's remaining name is converted to camel case and used as a key, and its URL-decoded value
 * is stored under that key. The connection's remote IP is then recorded as the device address.
 */
using System.Net;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.ClientEnvironmentHandling
{
	public static class HttpContextExtensions
	{
		private const  string   CyveTorSystemToken = "CyveTor-Env-";

		/// <summary>
		/// Gets SystemEnvironment object with filled information from CyveTor client used.
		/// </summary>
		public static SystemEnvironment GetClientEnvironment(this HttpContext context)
		{
			var environment = new SystemEnvironment();

			// The prefix is matched without regard to case and removed by its length before
			// conversion to camel case.
			context.Request.Headers.Where(h => h.Key.StartsWith(CyveTorSystemToken, StringComparison.OrdinalIgnoreCase)).Each(h => environment[(h.Key.Substring(CyveTorSystemToken.Length)).ToCamelCase()] = WebUtility.UrlDecode(h.Value));

			environment.DeviceAddress = context.Connection.RemoteIpAddress?.ToString();

			return environment;
		}
	}
}
