using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Settings;

/// <summary>
/// The settings under <c>workTime</c>: required presence (off, 9:00 to 17:00, by default), expected work hours (off, 8,
/// by default), how active time is told, and the users' own rules.
/// </summary>
public static class WorkTimeSettingsExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";

    public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetArray<CustomWorkTimeSettings>(CustomWorkTimeKey).ToList();

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsWriter writer, IEnumerable<CustomWorkTimeSettings> settings) =>
        writer.Update(CustomWorkTimeKey, settings.ToArray());

    public static RequiredPresenceSettings GetWorkTimeRequiredPresence(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<RequiredPresenceSettings?>("workTime.requiredPresence") ?? new RequiredPresenceSettings(false, new TimeOnly(9, 0), new TimeOnly(17, 0));

    public static void SetWorkTimeRequiredPresence(this IGlobalAppSettingsWriter writer, RequiredPresenceSettings settings) =>
        writer.Update("workTime.requiredPresence", settings);

    public static ExpectedWorkHoursSettings GetWorkTimeExpectedWorkHours(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ExpectedWorkHoursSettings?>("workTime.expectedWorkHours") ?? new ExpectedWorkHoursSettings(false, 8);

    public static void SetWorkTimeExpectedWorkHours(this IGlobalAppSettingsWriter writer, ExpectedWorkHoursSettings settings) =>
        writer.Update("workTime.expectedWorkHours", settings);

    /// <summary>
    /// How active time is told; null where it was never set (a new database sets it).
    /// </summary>
    public static ServerActiveTimeSettings? GetWorkTimeActiveTime(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ServerActiveTimeSettings?>("workTime.activeTime");

    public static void SetWorkTimeActiveTime(this IGlobalAppSettingsWriter writer, ServerActiveTimeSettings settings) =>
        writer.Update("workTime.activeTime", settings);
}
