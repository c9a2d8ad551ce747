/*
 * Carries the identifiers of one stored screenshot: user, environment, capture time and sequence
 * number. Create fills all four properties from its arguments in the same order.
 */
using System;

namespace Oblatix.CyveTor.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
	public string OpenIdConnectUserId { get; set; }
	public string EnvironmentId { get; set; }
	public DateTimeOffset ScreenshotTime { get; set; }
	public long Sequence { get; set; }

	public static ScreenshotDocumentsResource Create(
		string OpenIdConnectUserId,
		string environmentId,
		DateTimeOffset screenshotTime,
		long sequence)
	{
		return new ScreenshotDocumentsResource()
		{
			OpenIdConnectUserId = OpenIdConnectUserId,
			EnvironmentId = environmentId,
			ScreenshotTime = screenshotTime,
			Sequence = sequence,
		};
	}
}
