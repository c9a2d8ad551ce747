using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Controllers.Api;

/// <summary>
/// Writes the log message for an error of a timeline request: which timeline, whose, asked by whom and what failed.
/// </summary>
public class ErrorHelper(ITimelineService timelineService, IUserAccessor userAccessor)
{
    public async Task<string> CreateTimelineErrorMessageAsync(Exception exception, string timelineKey, CancellationToken cancellationToken)
    {
        Timeline? timeline = null;
        try
        {
            timeline = await timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // the message tells of the request's error; the timeline is only its context
        }

        var user = userAccessor.HasValue ? $"user {userAccessor.User.UserId}" : "no user";
        var owner = timeline == null ? "not found" : $"owner {timeline.OwnerId}, environment {timeline.EnvironmentId}, schema {timeline.Schema.Type.Name}";
        return $"Timeline '{timelineKey}' ({owner}), request by {user} failed: {exception.GetType().Name}: {exception.Message}";
    }
}
