using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// A FreshBooks project: its title, client and whether it is complete.
/// </summary>
public record FreshBooksProjectDto(int Id, string Title, [property: JsonPropertyName("client_id")] int? ClientId, bool Complete);
