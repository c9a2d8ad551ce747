namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The setting <c>allowedTags.allowAppendTags</c>: whether users may add tags after an allowed combination.
/// </summary>
public static class AllowAppendTagsSettingsExtensions
{
    public static bool GetAllowAppendTags(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("allowedTags.allowAppendTags");

    public static void SetAllowAppendTags(this IGlobalAppSettingsWriter writer, bool value) => writer.Update("allowedTags.allowAppendTags", value);
}
