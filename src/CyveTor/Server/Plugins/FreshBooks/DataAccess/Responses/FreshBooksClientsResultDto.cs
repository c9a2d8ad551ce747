using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Responses;

/// <summary>
/// A page of an account's clients and how many pages there are.
/// </summary>
public record FreshBooksClientsResultDto(FreshBooksClientDto[] Clients, int? Pages);
