namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Settings with changes not yet stored; reads give the changed values.
/// </summary>
public interface IGlobalAppSettingsWriter : IGlobalAppSettingsSnapshot
{
    void Update(string key, object? value, UpdateOptions options = UpdateOptions.None);

    void Delete(string key, DeleteOptions options = DeleteOptions.None);
}
