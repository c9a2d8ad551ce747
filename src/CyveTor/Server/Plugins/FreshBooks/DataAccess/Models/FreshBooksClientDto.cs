namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// A FreshBooks client: its id and organization name.
/// </summary>
public record FreshBooksClientDto(int Id, string? Organization);
