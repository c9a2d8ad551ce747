namespace Oblatix.CyveTor.Shared.Screenshots.ListUpdateState;

/// <summary>
/// What identifies a screenshot in a listing: its time and sequence number, with its size and whether the
/// application changed.
/// </summary>
public record ScreenshotKey(DateTimeOffset Time, long Sequence, int? Width, int? Height, bool? ApplicationChanged);
