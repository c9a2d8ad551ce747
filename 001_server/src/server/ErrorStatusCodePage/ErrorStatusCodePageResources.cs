/*
 * Loads the embedded HTML error page text once, in the static constructor, on first use of the
 * class.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.ErrorStatusCodePage;

public static class ErrorStatusCodePageResources
{
	public static readonly string Error;

	static ErrorStatusCodePageResources()
	{
		Error = ResourceHelper.GetStringResourceByFullName("Oblatix.CyveTor.Server.ErrorStatusCodePage.Error.html");
	}
}
