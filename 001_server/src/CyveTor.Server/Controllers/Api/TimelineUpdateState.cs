/*
 * Maps a timeline's updating flag to the label "Updating", or null otherwise.
 */
namespace Oblatix.CyveTor.Server.Controllers.Api
{
    public static class TimelineUpdateState
    {
        public static string? Get(bool isUpdating)
        {
            return isUpdating ? "Updating" : null;
        }
    }
}
