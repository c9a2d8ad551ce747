using Oblatix.CyveTor.Server.WorkFreeDays;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// Creates range services with the work-free and additional work days of the current settings.
/// </summary>
public class RangeServiceProvider(GlobalAppSettings appSettings)
{
    public RangeService Create()
    {
        var snapshot = appSettings.GetSnapshot();
        return new RangeService(snapshot.GetWorkFreeDays(), snapshot.GetAdditionalWorkDays());
    }
}
