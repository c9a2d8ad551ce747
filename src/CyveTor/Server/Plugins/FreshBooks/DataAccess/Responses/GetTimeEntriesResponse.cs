using System.Text.Json.Serialization;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Responses;

/// <summary>
/// A page of a business's time entries.
/// </summary>
public record GetTimeEntriesResponse([property: JsonPropertyName("time_entries")] FreshBooksTimeEntryDto[]? TimeEntries, FreshBooksMetaDto Meta);
