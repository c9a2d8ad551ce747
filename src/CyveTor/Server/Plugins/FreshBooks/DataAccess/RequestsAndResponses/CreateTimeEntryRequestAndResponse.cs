using System.Text.Json.Serialization;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.RequestsAndResponses;

/// <summary>
/// A time entry as FreshBooks takes and gives it when one is created or updated.
/// </summary>
public record CreateTimeEntryRequestAndResponse([property: JsonPropertyName("time_entry")] FreshBooksTimeEntryDto TimeEntry);
