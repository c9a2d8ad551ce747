/*
 * Answers the available tags tool. Recently used tag combinations come first, then the allowed
 * combinations, with duplicates by display name dropped, followed by the OData filter and the row
 * limit. Each entry is billable where its tags hold the billable label. Only the requested columns
 * are returned, in a fixed order, and errors are logged and returned as the notes.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetAvailableTags;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Tagging.AvailableTagsReading;
using Oblatix.CyveTor.Shared.Tags;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAvailableTags;

/// <summary>
/// Lists the tag combinations a user may pick: the recently used ones, most recent first, then the allowed ones
/// (a trailing <c>*</c> allows additional tags). A combination is billable where it holds the billable label.
/// </summary>
public class GetAvailableTagsForMcpRequestHandler(
    ILogger<GetAvailableTagsForMcpRequestHandler> logger,
    AvailableTagsReader availableTagsReader) : IRequestHandler<GetAvailableTagsForMcpRequest, GetAvailableTagsForMcpResponse>
{
    private static readonly string[] ValidFields = ["tags", "displayName", "notes", "isBillable"];

    /// <summary>
    /// Lookups ignore case, so a column is found however its name is written.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<AvailableTagModel, object?>> FieldSelectors =
        new Dictionary<string, Func<AvailableTagModel, object?>>(StringComparer.OrdinalIgnoreCase)
        {
            { "tags", tag => tag.Tags },
            { "displayName", tag => tag.DisplayName },
            { "notes", tag => tag.Notes },
            { "isBillable", tag => tag.IsBillable },
        };

    public async Task<GetAvailableTagsForMcpResponse> Handle(GetAvailableTagsForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var fields = McpFieldValidation.Validate(request.Fields, ValidFields);
            // The bounds are inclusive, and a value outside them ends in the catch below.
            if (request.MaxRowCount is < 1 or > 10_000)
            {
                throw new ArgumentException("maxRowCount must be between 1 and 10000.");
            }

            var available = await availableTagsReader.GetAsync(request.UserId, request.IncludeExternalSources, cancellationToken)
                .ConfigureAwait(false);
            var recent = available.Tags.Select(tag => Create(tag.Tags, tag.Notes, available.BillableLabel));
            // Allowed combinations are split into their tags and carry no notes.
            var allowed = available.ServerTags.Select(combination => Create(TagCombination.Split(combination), null, available.BillableLabel));
            // DistinctBy keeps the first entry per display name, ignoring case. A recently used
            // entry, with its notes, therefore wins over an allowed one with the same name.
            var tags = recent.Concat(allowed)
                .DistinctBy(tag => tag.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ApplyODataFilter(request.Filter)
                .ToArray();

            var rows = tags.Take(request.MaxRowCount).ToArray();
            // Columns follow the ValidFields order, not the order of the request.
            var columns = ValidFields.Where(fields.Contains).ToArray();
            // An empty result has no note here; only truncation adds one.
            return new GetAvailableTagsForMcpResponse(
                Notes: rows.Length < tags.Length ? $"Showing {rows.Length} of {tags.Length} tag combinations." : null,
                AvailableTags: McpTableFactory.Create(rows, columns, FieldSelectors));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting available tags");
            return new GetAvailableTagsForMcpResponse(Notes: ex.Message);
        }
    }

    /// <summary>
    /// An empty or null billable label makes nothing billable. Otherwise the label is matched
    /// against the tags ignoring case, so the label "Billable" matches a tag "billable".
    /// </summary>
    private static AvailableTagModel Create(string[] tags, string? notes, string? billableLabel) => new(
        tags,
        tags.GetDisplayKey(),
        notes,
        !string.IsNullOrEmpty(billableLabel) && tags.Contains(billableLabel, StringComparer.OrdinalIgnoreCase));
}
