namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Responses;

/// <summary>
/// The paging of a FreshBooks list: how many pages there are.
/// </summary>
public record FreshBooksMetaDto(int? Pages);
