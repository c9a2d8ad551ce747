/*
 * Gathers a tracker's screenshot settings and its devices into one resource. Enabled and KeepDays
 * come from the stored settings, the capture values come from the caller, and the number of links
 * grows with the device list.
 */
using Oblatix.CyveTor.Server.Links;
using Oblatix.CyveTor.Server.Resources;
using Oblatix.CyveTor.Server.Resources.V3;
using Oblatix.CyveTor.Shared.Screenshots.Settings;

namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// What trackers need to upload screenshots: whether they may, how to take them, and where each device left off.
/// </summary>
public class V3ScreenshotsResource
{
    public bool Enabled { get; set; }
    public bool BlurScreenshots { get; set; }
    public int MaxScreenshotSize { get; set; }
    public int Quality { get; set; }
    public int MinInterval { get; set; }
    /// <summary>
    /// Null when the settings give no keep days.
    /// </summary>
    public int? KeepDays { get; set; }
    public SequenceWithEnvironment[] Environments { get; set; } = [];
    public V3Link[] Links { get; set; } = [];

    /// <summary>
    /// Links hold self first, then four for each environment in the order given: add, delete by
    /// query, list and generate thumbnails. For example, two environments give 1 + 2 × 4 = 9 links,
    /// and an empty list gives self alone.
    /// </summary>
    public static V3ScreenshotsResource Create(IUris uris, ScreenshotsSettings settings, bool blurScreenshots, int maxScreenshotSize, int quality,
        int minInterval, SequenceWithEnvironment[] environments) => new()
    {
        Enabled = settings.Enabled,
        BlurScreenshots = blurScreenshots,
        MaxScreenshotSize = maxScreenshotSize,
        Quality = quality,
        MinInterval = minInterval,
        KeepDays = settings.KeepDays,
        Environments = environments,
        Links =
        [
            V3Link.Create(Relations.Self, uris.Screenshots()),
            .. environments.SelectMany(e => new[]
            {
                V3Link.Create(Relations.AddScreenshot, uris.ScreenshotsEnvironment(e.EnvironmentId)),
                V3Link.Create(Relations.DeleteScreenshotsByQuery, uris.ScreenshotsByQuery(e.EnvironmentId)),
                V3Link.Create(Relations.ListScreenshots, uris.ListScreenshots(e.EnvironmentId)),
                V3Link.Create(Relations.GenerateScreenshotThumbnails, uris.GenerateScreenshotThumbnails(e.EnvironmentId)),
            }),
        ],
    };
}
