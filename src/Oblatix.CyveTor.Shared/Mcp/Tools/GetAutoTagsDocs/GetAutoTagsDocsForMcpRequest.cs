using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetAutoTagsDocs;

/// <summary>
/// The documentation of the auto tag settings JSON format.
/// </summary>
public record GetAutoTagsDocsForMcpRequest() : IRequest<GetAutoTagsDocsForMcpResponse>;
