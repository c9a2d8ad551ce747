namespace Oblatix.CyveTor.Shared.ServerTagging.DayView;

/// <summary>
/// Checks that the current user may edit the tags of a user (null: their own).
/// </summary>
public interface ITagEditingUserIdValidator
{
    Task AssertUserForTagEditingAsync(int? userId, CancellationToken cancellationToken);
}
