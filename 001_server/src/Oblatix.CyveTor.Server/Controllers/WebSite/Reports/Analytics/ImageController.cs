/*
 * Serves a PNG icon for a report group, looked up by group type and display key. If a color is
 * given and the caller says there is no icon, or passes the color as the icon hash, a plain square
 * is drawn without touching the database. Otherwise the group's stored 16 or 32 pixel icon is
 * returned. When there is no icon, the fallback is a colored square and then a transparent image.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.ImageServiceProvider;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

[Route("ui-api/analytics/image")]
public class ImageController : Controller
{
    /// <summary>
    /// Thirty days in seconds: 30 × 24 × 3600 = 2592000, used as the response cache duration.
    /// </summary>
    private const int MaxAge30Days = 2592000;

    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly IImageServiceProvider _imageServiceProvider;
    private readonly TransparentImage _transparentImage;

    public ImageController(
        IActivityReportDatabase activityReportDatabase,
        IImageServiceProvider imageServiceProvider,
        TransparentImage transparentImage)
    {
        _activityReportDatabase = activityReportDatabase;
        _imageServiceProvider = imageServiceProvider;
        _transparentImage = transparentImage;
    }

    [Authorize]
    [HttpGet, Route("")]
    [ResponseCache(Duration = MaxAge30Days)]
    public async Task<object> Get(
        byte groupType,
        string displayKey,
        CancellationToken cancellationToken,
        string iconHash = null,
        bool hasIcon = true,
        bool small = true,
        string color = null)
    {
        var size = small ? 16 : 32;

        // A leading '#' is stripped, so '#A1B2C3' becomes 'A1B2C3' before it is compared with the
        // icon hash or drawn.
        if (color?.StartsWith("#") ?? false)
        {
            color = color.Substring(1);
        }

        // This path reads nothing from the database, and if drawing the square throws, the
        // transparent image is returned instead.
        if (color != null && (!hasIcon || iconHash == color))
        {
            try
            {
                return GetFile(CreateColoredImage(size, color));
            }
            catch
            {
                return GetFile(_transparentImage.Get());
            }
        }

        var commonGroups = await _activityReportDatabase.GetCommonGroupsAsync((ReportGroupType) groupType, new[] {displayKey}, cancellationToken);

        // SingleOrDefault throws if the lookup returns more than one group for the single key
        // passed in.
        var commonGroup = commonGroups.SingleOrDefault();
        if (commonGroup == null)
        {
            return GetFile(color != null ? CreateColoredImage(size, color) : _transparentImage.Get());
        }

        var image = small ? commonGroup.Icon16 : commonGroup.Icon32;
        if (image != null)
        {
            return GetFile(image);
        }
            
        return GetFile(color != null
            ? CreateColoredImage(size, color)
            : commonGroup.Color != null
                ? CreateColoredImage(size, commonGroup.Color)
                : _transparentImage.Get());
    }

    private object GetFile(byte[] image)
    {
        return File(image, MediaTypes.ImagePng);
    }

    private byte[] CreateColoredImage(int size, string color = null)
    {
        return _imageServiceProvider.CreateRectangle(size, size, color ?? "FFFFFF");
    }
}
