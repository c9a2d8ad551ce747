using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetScreenshotImage;

/// <summary>
/// One captured screenshot of an environment, by its sequence.
/// </summary>
public record GetScreenshotImageForMcpRequest(long Sequence, string EnvironmentId) : IRequest<GetScreenshotImageForMcpResponse>;
