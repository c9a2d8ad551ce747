namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A saved user: before (null where it was created) and after (null where it was deleted).
/// </summary>
public record UserSaved(ServerUser? UserBeforeSave, ServerUser? UserAfterSave);
