namespace Oblatix.CyveTor.Shared.Helpers;

public static class CaseExtensions
{
    /// <summary>
    /// The name with its first letter in lower case ("ApplicationName" → "applicationName").
    /// </summary>
    public static string ToCamelCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToLowerInvariant(value[0]) + value[1..];

    /// <summary>
    /// The name with its first letter in upper case ("applicationName" → "ApplicationName").
    /// </summary>
    public static string ToPascalCase(this string value) =>
        string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value[1..];
}
