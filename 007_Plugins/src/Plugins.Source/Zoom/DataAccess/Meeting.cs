/*
 * Defines meeting kinds with explicit integer codes 1, 2, 3 and 8.
 */
namespace CyveTor.Server.Plugins.Zoom.DataAccess
{
   public enum MeetingType
   {
      Instant = 1,
      Scheduled = 2,
      NoFixedRecurring = 3,
      FixedRecurring = 8,
   }
}
