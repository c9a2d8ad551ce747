/*
 * Defines the input arguments of the available-tags MCP tool and converts them into the shared
 * mediator request. The tool method resolves the caller's opaque string UserId to a numeric id
 * first and passes that into CreateMediatorRequest, so the string id never reaches the mediator
 * itself.
 */
using System.ComponentModel;

using Oblatix.CyveTor.Shared.Mcp.Tools.GetAvailableTags;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAvailableTags;

/// <summary>
/// Each Description text documents a parameter for the calling client. Fields and Filter name the
/// same four columns, so renaming a column means updating both texts.
/// </summary>
public record GetAvailableTagsServerMcpRequest(
	[property: Description("Fields to include. Available fields: tags, displayName, notes, isBillable. The tags field is an array of individual tag strings. The displayName field is the tags joined into a string - same information. Prefer just one based on the query; return both only if explicitly asked.")] string[] Fields,
	[property: Description("User id whose data to return, as returned in the id column of a users table. An id is an opaque string: pass it back as is, do not parse it or make one up. Defaults to the current user when not specified.")] string? UserId = null,
	[property: Description("Whether to include tags from external sources such as plugins. Defaults to false.")] bool IncludeExternalSources = false,
	[property: Description("OData $filter to apply to the results. All fields can be used. Available fields: tags, displayName, notes, isBillable. Use case-insensitive filtering by default. Examples:\n- isBillable eq true\n- contains(tolower(displayName), 'meeting')\n- tags/any(t: tolower(t) eq 'work')\n- tags/any(t: contains(tolower(t), 'project'))")] string? Filter = null,
	[property: Description("Maximum number of rows to return. Valid range is 1 to 10000. Default is 10000.")] int MaxRowCount = 10000) {
	public GetAvailableTagsForMcpRequest CreateMediatorRequest(int? userId) => new(Fields, userId, IncludeExternalSources, Filter, MaxRowCount);
}
