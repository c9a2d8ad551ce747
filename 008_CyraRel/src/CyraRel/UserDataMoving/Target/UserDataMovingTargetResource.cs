/*
 * Plain data carriers for moving user data to a target. One identifies a user's screenshot
 * documents by user, environment, time and sequence, one holds a shared report's fields, and one
 * wraps a screenshot location string.
 */
using Oblatix.CyveTor.Server.SharedReports;

namespace Oblatix.CyveTor.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
    public string OpenIdConnectUserId { get; set; }

    public string EnvironmentId { get; set; }

    public DateTimeOffset ScreenshotTime { get; set; }

    public long Sequence { get; set; }

    /// <summary>
    /// Copies each argument into the property of the same meaning, with no checks, so null strings
    /// pass through.
    /// </summary>
    public static ScreenshotDocumentsResource Create(
        string OpenIdConnectUserId,
        string environmentId,
        DateTimeOffset screenshotTime,
        long sequence)
    {
        return new ScreenshotDocumentsResource
        {
            OpenIdConnectUserId = OpenIdConnectUserId,
            EnvironmentId = environmentId,
            ScreenshotTime = screenshotTime,
            Sequence = sequence,
        };
    }
}

public class SharedReportResource
{
    public int Id { get; set; }

    public string Hash { get; set; }

    public string Name { get; set; }

    public string[] TagCombinations { get; set; }

    public int BillableFilterType { get; set; }

    /// <summary>
    /// Copies the five fields one to one; the TagCombinations array reference is shared with the
    /// source report rather than duplicated.
    /// </summary>
    public static SharedReportResource Create(SharedReport sharedReport)
    {
        return new SharedReportResource
        {
            Id = sharedReport.Id,
            Hash = sharedReport.Hash,
            Name = sharedReport.Name,
            TagCombinations = sharedReport.TagCombinations,
            BillableFilterType = sharedReport.BillableFilterType,
        };
    }
}

public class ScreenshotLocationResponse
{
    public string Location { get; set; }
}
