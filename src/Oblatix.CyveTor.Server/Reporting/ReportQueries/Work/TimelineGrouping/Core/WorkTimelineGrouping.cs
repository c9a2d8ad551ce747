namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TimelineGrouping.Core;

/// <summary>
/// How a work report groups users' work: the groups (teams, the user itself …) that a user's work counts in.
/// </summary>
public record WorkTimelineGrouping<TGroup>(Func<int, IEnumerable<TGroup>> GetGroupsByUserId);
