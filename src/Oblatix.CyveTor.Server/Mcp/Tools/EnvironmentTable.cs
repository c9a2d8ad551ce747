namespace Oblatix.CyveTor.Server.Mcp.Tools;

/// <summary>
/// The columns of environments tables; the requested <c>environment/*</c> fields name them without the prefix.
/// </summary>
public static class EnvironmentTable
{
    public const string FieldPrefix = "environment/";

    public static readonly IReadOnlyList<string> Columns = ["id", "name", "application", "operatingSystem"];

    public static bool ContainsAnyEnvironmentFields(IReadOnlySet<string> fields) =>
        fields.Any(field => field.StartsWith(FieldPrefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The columns of the environments table that timelines refer to: <c>ref</c> and the requested environment fields.
    /// </summary>
    public static string[] GetReferencedFields(IReadOnlySet<string> fields) =>
        new[] { "ref" }.Concat(Columns.Where(column => fields.Contains(FieldPrefix + column))).ToArray();

    public static readonly IReadOnlyDictionary<string, Func<EnvironmentTableRow, object?>> FieldSelectors =
        new Dictionary<string, Func<EnvironmentTableRow, object?>>(StringComparer.OrdinalIgnoreCase)
        {
            { "ref", row => row.Ref },
            { "id", row => row.Environment.Id },
            { "name", row => row.Environment.Name },
            { "application", row => row.Environment.Application },
            { "operatingSystem", row => row.Environment.OperatingSystem },
            { "ownerRef", row => row.OwnerRef },
        };
}
