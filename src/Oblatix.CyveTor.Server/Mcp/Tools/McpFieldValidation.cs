namespace Oblatix.CyveTor.Server.Mcp.Tools;

public static class McpFieldValidation
{
    /// <summary>
    /// The requested fields as a case-insensitive set; throws where one of them is not among the valid fields.
    /// </summary>
    public static IReadOnlySet<string> Validate(IEnumerable<string> fields, IReadOnlyCollection<string> validFields)
    {
        var requested = fields.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var invalid = requested.Where(field => !validFields.Contains(field, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (invalid.Length > 0)
        {
            throw new ArgumentException($"Invalid fields: {string.Join(", ", invalid)}. Valid fields are: {string.Join(", ", validFields)}");
        }

        return requested;
    }
}
