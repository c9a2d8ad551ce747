namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;

public static class LeaveUserHelper
{
    public static bool ShouldDisplayUser(bool isArchived, bool isPinned, bool hasLeave)
    {
        // Show when not archived (it does not matter if pinned or not)
        // Show when archived but pinned
        // Show when archived but has leave
        // Otherwise dont show
        return !isArchived || isPinned || hasLeave;
    }
}
