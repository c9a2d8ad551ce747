namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// The screenshots of a device a tracker deletes: by sequence number, and all up to <see cref="ToSequence"/> where given.
/// </summary>
public class DeleteScreenshotsResource
{
    public long[] Sequences { get; set; } = [];
    public long? ToSequence { get; set; }
}
