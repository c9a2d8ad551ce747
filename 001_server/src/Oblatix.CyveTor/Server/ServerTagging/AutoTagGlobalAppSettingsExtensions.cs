/*
 * Typed getters and setters for two auto-tag transfer scheduling values in global settings: a
 * start date and the last processed date. Values are read from a snapshot and written through an
 * updater. The two values use different key prefixes.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ServerTagging
{
    public static class AutoTagGlobalAppSettingsExtensions
    {
        public static DateOnly? GetAutoTagTransferSchedulingStartDate(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.Get<DateOnly?>("autoTagTransfer.scheduling.startDate");
        }

        public static DateOnly? GetAutoTagTransferSchedulingLastProcessedDate(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.Get<DateOnly?>("autoTagTransferSchedulingState.lastProcessedDate");
        }

        public static void SetAutoTagTransferSchedulingStartDate(this IGlobalAppSettingsUpdater updater, DateOnly? value)
        {
            updater.Update("autoTagTransfer.scheduling.startDate", value);
        }

        /// <summary>
        /// This setter takes a non-nullable date, so it cannot clear the stored value. The
        /// start-date setter can clear its value.
        /// </summary>
        public static void SetAutoTagTransferSchedulingLastProcessedDate(this IGlobalAppSettingsUpdater updater, DateOnly value)
        {
            updater.Update("autoTagTransferSchedulingState.lastProcessedDate", value);
        }
    }
}
