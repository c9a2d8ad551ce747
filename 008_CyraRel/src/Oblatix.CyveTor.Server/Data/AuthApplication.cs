/*
 * Holds one client application record used by the OpenIddict manager and stored by
 * AuthApplicationDatabase, with helpers for classifying, name matching and copying it.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class AuthApplication
{
    public DateTime UpdatedUtcTime { get; set; }
    public RandomSequence? Timestamp { get; set; }
    public string? Id { get; set; }

    public string? ClientId { get; set; }
    public string? ApplicationType { get; set; }
    public string? ClientSecret { get; set; }
    public string? ClientType { get; set; }
    public string? ConsentType { get; set; }
    public string DisplayName { get; set; }
    public IReadOnlyDictionary<string, string>? DisplayNames { get; set; }
    public string? JsonWebKeySet { get; set; }
    public IReadOnlyList<string>? Permissions { get; set; }
    public IReadOnlyList<string>? PostLogoutRedirectUris { get; set; }
    public string? Properties { get; set; }
    public IReadOnlyList<string>? RedirectUris { get; set; }
    public IReadOnlyList<string>? Requirements { get; set; }
    public IReadOnlyDictionary<string, string>? Settings { get; set; }

    /// <summary>
    /// Every client id other than the one fixed value, including a null id, counts as an API
    /// client.
    /// </summary>
    public bool IsApiClient()
    {
        return ClientId != "cyvetorclient";
    }

    /// <summary>
    /// Ordinal case-insensitive comparison, so "Reports" matches "REPORTS".
    /// </summary>
    public bool HasName(string name)
    {
        return string.Equals(DisplayName, name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shallow copy: lists and dictionaries stay shared with the original, so a copy's collections
    /// should be replaced rather than changed.
    /// </summary>
    public AuthApplication Clone()
    {
        return (AuthApplication)MemberwiseClone();
    }
}
