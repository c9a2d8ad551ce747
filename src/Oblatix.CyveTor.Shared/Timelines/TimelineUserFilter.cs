namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Whose timelines: all users', or one user's (<see cref="UserId"/> null: the current user's).
/// </summary>
public record TimelineUserFilter(int? UserId, bool AllUsers);
