namespace Oblatix.CyveTor.Shared.Helpers;

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string? value, string? other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);

    public static int AsInt32(this string value) => int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The device name in a URL: the host's first label (<c>cyvetor</c> of <c>https://cyvetor.example.com:8080</c>),
    /// or the whole host where it is an IP address; the value itself where it is no absolute URL.
    /// </summary>
    public static string GetDeviceNameFromUrl(this string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return url;
        }

        return uri.HostNameType == UriHostNameType.Dns ? uri.Host.Split('.')[0] : uri.Host;
    }

    /// <summary>
    /// The value without the prefix, where it starts with it.
    /// </summary>
    public static string RemoveStart(this string value, string prefix) =>
        value.StartsWith(prefix, StringComparison.Ordinal) ? value[prefix.Length..] : value;

    /// <summary>
    /// The value without the suffix, where it ends with it.
    /// </summary>
    public static string RemoveEnd(this string value, string suffix) =>
        value.EndsWith(suffix, StringComparison.Ordinal) ? value[..^suffix.Length] : value;
}
