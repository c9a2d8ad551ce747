using System.Globalization;
using System.Text.RegularExpressions;

namespace Oblatix.CyveTor.Shared.Http;

/// <summary>
/// A media type such as <c>application/vnd.cyvetor.v3+json</c>: a vendor subtype may carry the API version.
/// </summary>
public partial class ParsedMediaType
{
    public bool IsVendorSubType { get; }
    public int? ApiVersion { get; }

    /// <summary>
    /// The data format, lower case: the subtype's suffix where it has one (<c>json</c> of <c>vnd.cyvetor.v3+json</c>),
    /// else the subtype (<c>png</c> of <c>image/png</c>); empty where the value is missing or not a media type (one <c>/</c>
    /// between type and subtype).
    /// </summary>
    public string Format { get; }

    private ParsedMediaType(bool isVendorSubType, int? apiVersion, string format)
    {
        IsVendorSubType = isVendorSubType;
        ApiVersion = apiVersion;
        Format = format;
    }

    public static ParsedMediaType Parse(string mediaType)
    {
        var typeAndSubType = (mediaType ?? string.Empty).Split(';')[0].Trim().Split('/');
        var subType = typeAndSubType.Length == 2 ? typeAndSubType[1] : string.Empty;
        var version = VersionPattern().Match(subType);
        return new ParsedMediaType(subType.StartsWith("vnd.", StringComparison.OrdinalIgnoreCase),
            version.Success ? int.Parse(version.Groups[1].Value, CultureInfo.InvariantCulture) : null,
            subType[(subType.LastIndexOf('+') + 1)..].ToLowerInvariant());
    }

    [GeneratedRegex(@"\.v(\d+)(\+|$)", RegexOptions.IgnoreCase)]
    private static partial Regex VersionPattern();
}
