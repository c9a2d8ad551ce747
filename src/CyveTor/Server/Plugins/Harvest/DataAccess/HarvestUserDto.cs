using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.Harvest.DataAccess;

/// <summary>
/// A Harvest user, as Harvest's <c>users/me</c> gives it.
/// </summary>
public record HarvestUserDto([property: JsonPropertyName("id")] long Id, [property: JsonPropertyName("email")] string? Email);
