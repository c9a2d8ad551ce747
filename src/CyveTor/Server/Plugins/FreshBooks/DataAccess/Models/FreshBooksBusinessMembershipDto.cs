namespace CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

/// <summary>
/// A FreshBooks user's membership of a business.
/// </summary>
public record FreshBooksBusinessMembershipDto(FreshBooksBusinessDto Business);
