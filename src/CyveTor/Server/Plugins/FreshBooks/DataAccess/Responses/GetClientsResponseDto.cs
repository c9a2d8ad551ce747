namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Responses;

/// <summary>
/// FreshBooks's answer to a page of an account's clients.
/// </summary>
public record GetClientsResponseDto(FreshBooksClientsResponseDto Response);
