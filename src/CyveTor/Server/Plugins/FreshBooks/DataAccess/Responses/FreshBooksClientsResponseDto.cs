namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Responses;

/// <summary>
/// The response part of FreshBooks's clients answer.
/// </summary>
public record FreshBooksClientsResponseDto(FreshBooksClientsResultDto? Result);
