using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// A FreshBooks business: its id (time tracking, projects) and accounting account id (clients).
/// </summary>
public record FreshBooksBusinessDto(int Id, string Name, [property: JsonPropertyName("account_id")] string AccountId);
