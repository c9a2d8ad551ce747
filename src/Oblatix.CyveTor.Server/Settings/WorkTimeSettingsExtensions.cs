using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Settings;

public static class WorkTimeSettingsExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";

    public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetArray<CustomWorkTimeSettings>(CustomWorkTimeKey).ToList();

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsWriter writer, IEnumerable<CustomWorkTimeSettings> settings) =>
        writer.Update(CustomWorkTimeKey, settings.ToArray());
}
