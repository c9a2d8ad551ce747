using System.Text.Json.Serialization;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// A FreshBooks time entry: its project and client, start (UTC), duration in seconds and note (no id before it is
/// created).
/// </summary>
public record FreshBooksTimeEntryDto(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Id,
    [property: JsonPropertyName("project_id")] int? ProjectId,
    [property: JsonPropertyName("client_id")] int? ClientId,
    [property: JsonPropertyName("started_at")] DateTime StartedAt,
    int Duration,
    string? Note,
    [property: JsonPropertyName("is_logged")] bool IsLogged);
