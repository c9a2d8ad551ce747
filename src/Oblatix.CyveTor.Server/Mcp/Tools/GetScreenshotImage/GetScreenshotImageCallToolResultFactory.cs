/*
 * Turns a screenshot response into an MCP tool result. A missing or empty image gives an error
 * result with the notes or a default message. Otherwise the result holds an image block, typed by
 * the response MIME type or JPEG when none is set, followed by any notes as text.
 */
using ModelContextProtocol.Protocol;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetScreenshotImage;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetScreenshotImage;

/// <summary>
/// Turns a screenshot response into a tool result: the image, or the notes as an error.
/// </summary>
public static class GetScreenshotImageCallToolResultFactory
{
    public static CallToolResult Create(GetScreenshotImageForMcpResponse response)
    {
        if (response.Image is not { Length: > 0 } image)
        {
            return new CallToolResult
            {
                IsError = true,
                Content = [new TextContentBlock { Text = response.Notes ?? "The screenshot has no image." }]
            };
        }

        List<ContentBlock> content = [ImageContentBlock.FromBytes(image, response.MimeType ?? "image/jpeg")];
        if (response.Notes != null)
        {
            content.Add(new TextContentBlock { Text = response.Notes });
        }

        return new CallToolResult { Content = content };
    }
}
