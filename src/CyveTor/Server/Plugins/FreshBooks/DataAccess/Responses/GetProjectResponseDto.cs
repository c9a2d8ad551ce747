using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Responses;

/// <summary>
/// A page of a business's projects.
/// </summary>
public record GetProjectResponseDto(FreshBooksProjectDto[] Projects, FreshBooksMetaDto Meta);
