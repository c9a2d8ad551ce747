/*
 * Holds a single screenshot location string returned in a response.
 */
namespace Oblatix.CyveTor.Server.UserDataMoving.Target;

public class ScreenshotLocationResponse
{
	public string Location { get; set; }
}
