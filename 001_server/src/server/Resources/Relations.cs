/*
 * Holds link relation names for server resources: self, plus names prefixed with cyvetor/ for
 * timeline, activity, tag list, client, environment and screenshot links.
 */
namespace Oblatix.CyveTor.Server.Resources;

public static class Relations
{
    public const string Self = "self";
    public const string GetChanges = "cyvetor/getchanges";
    public const string AddChanges = "cyvetor/addchanges";
    public const string EditActivities = "cyvetor/editactivities";
    public const string EditProperties = "cyvetor/editproperties";

    public const string Timelines = "cyvetor/timelines";
    public const string Activities = "cyvetor/activities";
    public const string ActivityUpdates = "cyvetor/activityupdates";
    public const string UpdatedActivities = "cyvetor/updatedactivities";

    public const string TagCombinationList = "cyvetor/tagcombinationlist";


    /// <summary>
    /// Unlike the other values here, clientState contains an uppercase letter, so code matching it
    /// as written must keep that casing.
    /// </summary>
    public const string ClientState = "cyvetor/clientState";

    public const string Token = "cyvetor/token";
    public const string Environments = "cyvetor/environments";

    public const string Screenshots = "cyvetor/screenshots";
    public const string AddScreenshot = "cyvetor/addscreenshot";
    public const string DeleteScreenshotsByQuery = "cyvetor/deletescreenshotsbyquery";

    public const string ListScreenshots = "cyvetor/listscreenshots";
    public const string ListScreenshotsUpdates = "cyvetor/listscreenshotsupdates";
    public const string GenerateScreenshotThumbnails = "cyvetor/generatescreenshotthumbnails";

    public const string ClientSettings = "cyvetor/clientsettings";

    /// <summary>
    /// AvailableTagCombinationList shares the tagcombinationlist stem with TagCombinationList but
    /// is a distinct value.
    /// </summary>
    public const string AvailableTagCombinationList = "cyvetor/availabletagcombinationlist";
}
