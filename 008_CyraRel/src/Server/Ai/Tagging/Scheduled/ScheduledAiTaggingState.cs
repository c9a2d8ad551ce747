/*
 * Day-end job state for scheduled tagging, only passing the time provider to its base.
 */
using Oblatix.CyveTor.Server.DayEndJobs;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Scheduled;

public class ScheduledAiTaggingState : DayEndJobState
{
    public ScheduledAiTaggingState(TimeProvider timeProvider) : base(timeProvider)
    {
    }
}
