/*
 * Finds the capture file with the requested sequence among the environment's capture files and
 * opens its image stream. It copies the stream into memory and returns the bytes with an image
 * MIME type built from the file's extension. A missing sequence or any exception comes back as
 * notes.
 */
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetScreenshotImage;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetScreenshotImage;

/// <summary>
/// Reads one of the current user's screenshots, by its environment (device) and sequence, from the screenshot store.
/// </summary>
public class GetScreenshotImageForMcpRequestHandler(
    ILogger<GetScreenshotImageForMcpRequestHandler> logger,
    ScreenshotsUiService screenshotsUiService) : IRequestHandler<GetScreenshotImageForMcpRequest, GetScreenshotImageForMcpResponse>
{
    public async Task<GetScreenshotImageForMcpResponse> Handle(GetScreenshotImageForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // The first capture file whose sequence matches is used.
            var file = (await screenshotsUiService.GetCaptureFilesAsync(request.EnvironmentId, null, null, cancellationToken).ConfigureAwait(false))
                .Select(f => f.File)
                .FirstOrDefault(f => f.Sequence == request.Sequence);
            if (file == null)
            {
                return new GetScreenshotImageForMcpResponse($"There is no screenshot {request.Sequence} of environment '{request.EnvironmentId}'.");
            }

            var image = await screenshotsUiService.GetImageStream(request.EnvironmentId, file.FileName, cancellationToken).ConfigureAwait(false);
            // The image stream is disposed when the method returns, after its bytes have been
            // copied out.
            await using var stream = image.ImageStream;
            using var content = new MemoryStream();
            await stream.CopyToAsync(content, cancellationToken).ConfigureAwait(false);
            // The MIME type is built from the extension; for example, an extension of 'png' gives
            // 'image/png'.
            return new GetScreenshotImageForMcpResponse(Image: content.ToArray(), MimeType: "image/" + image.Extension);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting screenshot image");
            return new GetScreenshotImageForMcpResponse(ex.Message);
        }
    }
}
