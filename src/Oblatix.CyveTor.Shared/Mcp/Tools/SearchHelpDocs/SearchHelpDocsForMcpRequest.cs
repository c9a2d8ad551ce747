using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.SearchHelpDocs;

/// <summary>
/// A search of the help documentation.
/// </summary>
public record SearchHelpDocsForMcpRequest(string Query) : IRequest<SearchHelpDocsForMcpResponse>;
