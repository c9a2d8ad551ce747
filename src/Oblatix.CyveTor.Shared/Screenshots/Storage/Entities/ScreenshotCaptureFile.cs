using System.Globalization;

namespace Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

/// <summary>
/// A screenshot a tracker uploads: whose, from which device's store, when, its size and sequence number, whether
/// the application changed, and the file it is kept in. The file name
/// (<c>yyyyMMddTHHmmssfffZ_sequence_WIDTHxHEIGHT[_a].ext</c>) holds the same, so that listings need no other data.
/// </summary>
public record ScreenshotCaptureFile(int UserId, string StorageId, DateTimeOffset Time, int? Width, int? Height, long Sequence,
    bool? IsApplicationChange, string Extension, string FilePath)
{
    private const string TimeFormat = "yyyyMMdd'T'HHmmssfff'Z'";

    public string FileName => Path.GetFileName(FilePath);

    public static string CreateFileName(DateTimeOffset time, int? width, int? height, long sequence, bool? isApplicationChange, string extension) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{time.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture)}_{sequence}_{width ?? 0}x{height ?? 0}{(isApplicationChange == true ? "_a" : "")}{extension}");

    /// <summary>
    /// The screenshot a stored file is, from its path; null for a file not named so.
    /// </summary>
    public static ScreenshotCaptureFile? Parse(int userId, string storageId, string filePath)
    {
        var parts = Path.GetFileNameWithoutExtension(filePath).Split('_');
        if (parts.Length < 3
            || !DateTime.TryParseExact(parts[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)
            || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence))
        {
            return null;
        }

        var size = parts[2].Split('x');
        int? Dimension(int i) => size.Length == 2 && int.TryParse(size[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
        return new ScreenshotCaptureFile(userId, storageId, new DateTimeOffset(time, TimeSpan.Zero), Dimension(0), Dimension(1), sequence,
            parts.Length > 3 && parts[3] == "a", Path.GetExtension(filePath), filePath);
    }
}
