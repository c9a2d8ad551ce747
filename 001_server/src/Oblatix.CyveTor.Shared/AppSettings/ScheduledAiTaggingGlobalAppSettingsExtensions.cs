/*
 * Typed get and set helpers for two scheduled AI-tagging date settings, each bound to its own
 * fixed string key. The getters read a nullable DateOnly from a snapshot, and the setters write
 * through an updater with UpdateOptions.DontPersistNulls.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Scheduled;

/// <summary>
/// Typed accessors for the scheduled AI-tagging dynamic settings:
/// the run window floor and the persisted progress cursor.
/// </summary>
public static class ScheduledAiTaggingGlobalAppSettingsExtensions
{
    public static DateOnly? GetAiTaggingSchedulingStartDate(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DateOnly?>("ai.tagging.scheduling.startDate");

    public static DateOnly? GetAiTaggingSchedulingLastProcessedDate(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DateOnly?>("aiTaggingSchedulingState.lastProcessedDate");

    /// <summary>
    /// The start date may be set to null, while the last-processed setter below requires a date.
    /// </summary>
    public static void SetAiTaggingSchedulingStartDate(this IGlobalAppSettingsUpdater updater, DateOnly? value) =>
        updater.Update("ai.tagging.scheduling.startDate", value, UpdateOptions.DontPersistNulls);

    public static void SetAiTaggingSchedulingLastProcessedDate(this IGlobalAppSettingsUpdater updater, DateOnly value) =>
        updater.Update("aiTaggingSchedulingState.lastProcessedDate", value, UpdateOptions.DontPersistNulls);
}
