using Oblatix.CyveTor.Server.Ai.Tagging.Prompt;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using Oblatix.CyveTor.Shared.Security;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Ai.Tagging;

/// <summary>
/// Reads the user's own calendar meetings for a day. Best effort: a timeline whose external
/// source can't be read is skipped. Accepts only the user's own timelines, so tagging
/// a shared timeline never sees the timeline owner's calendar.
/// </summary>
public class AiTagCalendarReader
{
	/// <summary>
	/// Entries of 12 hours or longer are dropped, so a 24-hour all-day entry never counts as a
	/// meeting.
	/// </summary>
	private static readonly TimeSpan MaxMeetingLength = TimeSpan.FromHours(12);

	private readonly ITimelineReader _timelineReader;
	private readonly TimelineSourceRegistry _timelineSourceRegistry;
	private readonly IUserAccessor _userAccessor;
	private readonly ILogger<AiTagCalendarReader> _logger;

	public AiTagCalendarReader(ITimelineReader timelineReader, TimelineSourceRegistry timelineSourceRegistry,
		IUserAccessor userAccessor, ILogger<AiTagCalendarReader> logger)
	{
		_timelineReader = timelineReader;
		_timelineSourceRegistry = timelineSourceRegistry;
		_userAccessor = userAccessor;
		_logger = logger;
	}

	/// <summary>
	/// The user's meetings within <paramref name="dayStart"/>..<paramref name="dayEnd"/> (local
	/// timeline times), across every timeline with an external source activity reader. Empty when the
	/// acting user isn't the requested user.
	/// </summary>
	public async Task<IReadOnlyList<AiTagMeeting>> GetMeetingsAsync(int userId, DateTime dayStart, DateTime dayEnd,
		CancellationToken cancellationToken)
	{
		// Returns nothing when there is no acting user or it is someone else, so another user's
		// calendar is never read.
		if (!_userAccessor.HasValue || _userAccessor.User.UserId != userId)
		{
			return Array.Empty<AiTagMeeting>();
		}
		var meetings = new List<AiTagMeeting>();

		await foreach (var timeline in _timelineReader.GetTimelinesAsync(GetTimelinesQuery.User(userId), cancellationToken)
			.ConfigureAwait(false))
		{
			// Only timelines that have a source, and a registered external activity reader for it,
			// can supply meetings.
			if (timeline.Source is not { } source)
			{
				continue;
			}
			var reader = _timelineSourceRegistry.GetExternalSourceActivityReader(source.Name);
			if (reader is null)
			{
				continue;
			}
			ExternalSourceActivity[] activities;
			try
			{
				activities = await reader.GetActivitiesAsync(timeline, dayStart, dayEnd, cancellationToken)
					.ConfigureAwait(false);
			}
			catch (Exception e) when (e is not OperationCanceledException)
			{
				_logger.LogWarning(e, "[ai-tag] calendar read failed for timeline {Key}", timeline.TimelineKey);
				continue;
			}
			foreach (var activity in activities)
			{
				// DateTime drops the offset and keeps the wall-clock time, to match the local
				// times of dayStart and dayEnd.
				var start = activity.StartTime.DateTime;
				var end = activity.EndTime.DateTime;
				// Zero-length and reversed entries are skipped, along with overlong ones.
				if (end <= start || end - start >= MaxMeetingLength)
				{
					continue;
				}
				var subject = activity.Name;
				if (string.IsNullOrWhiteSpace(subject))
				{
					continue;
				}
				meetings.Add(new AiTagMeeting(start, end, subject));
			}
		}
		// Sorted by start time, because meetings from several timelines are appended one after
		// another.
		return meetings.OrderBy(m => m.StartTime).ToList();
	}
}
