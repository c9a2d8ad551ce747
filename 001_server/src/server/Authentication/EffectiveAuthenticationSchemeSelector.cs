/*
 * Maps each request to an authentication scheme name from the effective authentication type.
 * "CyveTor" uses cookies, MultiMethod inspects the request, and any other value falls to
 * "Windows".
 */
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.Controllers.Api;

namespace Oblatix.CyveTor.Server.Authentication;

public class EffectiveAuthenticationSchemeSelector
{
	private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;

	public EffectiveAuthenticationSchemeSelector(IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader)
	{
		_effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
	}

	public string Select(HttpContext context)
	{
		return _effectiveAuthenticationTypeReader.Value switch
		{
			"MultiMethod" => SelectMultiMethod(context),
			"CyveTor"   => ServerAuthenticationSchemes.Cookies,
			_             => "Windows"
		};
	}

	/// <summary>
	/// In MultiMethod, the checks run in this order: a bearer header, then a "CyveTor.Session"
	/// cookie, then a JavaScript request. Only a request that passes none of these and is a
	/// non-browser request goes to OpenIddict validation.
	/// </summary>
	private static string SelectMultiMethod(HttpContext context)
	{
		if (context.Request.GetBearerToken() != null)
		{
			return "MultiMethodBearer";
		}
		if (context.Request.Cookies.ContainsKey("CyveTor.Session"))
		{
			return "MultiMethodCookies";
		}

		if (ApiHelper.IsJavascriptRequest(context.Request))
		{
			return "MultiMethodCookies";
		}

		return ApiHelper.IsNonBrowserRequest(context.Request)
			? "OpenIddict.Validation.AspNetCore"
			: "MultiMethodCookies";
	}
}
