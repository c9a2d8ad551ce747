using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// The signed-in FreshBooks user and the businesses they belong to.
/// </summary>
public record FreshBooksUserDto(
    int Id,
    string? Email,
    [property: JsonPropertyName("business_memberships")] FreshBooksBusinessMembershipDto[] BusinessMemberships);
