using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

/// <summary>
/// Works out the annual leave that users have left over a span of years (0: this year): their stored allowances of
/// those years, less the work days of the annual leaves and further leave intervals that fall in them.
/// </summary>
public class AnnualLeaveReader(DocumentDatabase documentDatabase, RangeServiceProvider rangeServiceProvider, TimeProvider timeProvider)
{
    public async IAsyncEnumerable<AnnualLeaveRemaining> GetAnnualLeaveRemainingAsync(int fromYear, int toYear, IEnumerable<int> userIds,
        IEnumerable<Leave> annualLeaves, UserLeaveInterval[] additionalLeaves, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var thisYear = timeProvider.GetLocalNow().Year;
        (fromYear, toYear) = (fromYear == 0 ? thisYear : fromYear, toYear == 0 ? thisYear : toYear);
        var (from, to) = (new DateOnly(fromYear, 1, 1), new DateOnly(toYear, 12, 31));
        var allowances = await documentDatabase.GetAsync<AnnualLeave>(DocumentQuery.All, cancellationToken)
            .Where(a => a.Year >= fromYear && a.Year <= toYear)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        var rangeService = rangeServiceProvider.Create();
        var intervals = annualLeaves.Select(l => new UserLeaveInterval(l.UserId, l.From, l.To, l.DayFractionType)).Concat(additionalLeaves).ToArray();
        foreach (var userId in userIds.Distinct())
        {
            var used = intervals
                .Where(i => i.UserId == userId)
                .Sum(i => rangeService.GetWorkDays(i.From > from ? i.From : from, i.To < to ? i.To : to).Length * i.DayFractionType.ToDayFractionValue());
            yield return new AnnualLeaveRemaining(userId, fromYear, toYear, allowances.Where(a => a.UserId == userId).Sum(a => a.Days), used);
        }
    }
}
