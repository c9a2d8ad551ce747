namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The users that one save wrote, published by the user database.
/// </summary>
public record UsersSaved(IReadOnlyList<UserSaved> Changes);
