namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// Asks for the thumbnails of the screenshots of the day of <see cref="CurrentTime"/>.
/// </summary>
public class V3GenerateThumbnailsPatchResource
{
    public DateTimeOffset CurrentTime { get; set; }
}
