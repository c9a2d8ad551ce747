using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

/// <summary>
/// Sums the time of the activities of a productivity report by user and by the productivity their group is assigned
/// for the user, counting only the request's days of the week and hours of the day.
/// </summary>
public class ProductivityRequestSourceDataReader(ProductivityAssignmentsReader assignmentsReader, TeamDatabase teamDatabase)
{
    public async Task<ProductivityTime[]> GetAsync(IProductivityRequest request, IEnumerable<ReportActivity> activities, CancellationToken cancellationToken)
    {
        var filter = ReportTimeFilter.Parse(request.DaysOfWeek, request.HoursOfDay);
        var assignments = await assignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return activities
            .Select(a => (UserId: a.Timeline.OwnerId, Group: a.GetAssignmentGroup(), Duration: filter.GetDuration(a.Start, a.End)))
            .Where(a => a.Group != null && a.Duration > TimeSpan.Zero)
            .GroupBy(a => (a.UserId, assignments.Find(a.Group!, a.UserId, teams)?.ProductivityType))
            .Select(g => new ProductivityTime(g.Key.UserId, g.Key.ProductivityType, g.Aggregate(TimeSpan.Zero, (sum, a) => sum + a.Duration)))
            .ToArray();
    }
}
