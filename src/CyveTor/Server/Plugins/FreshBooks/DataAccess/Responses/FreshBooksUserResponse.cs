using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Responses;

/// <summary>
/// FreshBooks's answer to <c>users/me</c>.
/// </summary>
public record FreshBooksUserResponse(FreshBooksUserDto? Response);
