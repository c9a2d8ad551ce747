namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// How <see cref="IGlobalAppSettingsUpdater.Update"/> writes a value. A value equal to its default is removed, so that
/// the default applies, unless <see cref="Force"/> is given; a null value removes the key.
/// </summary>
[Flags]
public enum UpdateOptions
{
    None = 0,
    CreateIfNotExists = 1,
    DontPersistNulls = 2,

    /// <summary>
    /// The value is already encrypted (with EncryptionHelper).
    /// </summary>
    Encrypted = 4,

    /// <summary>
    /// Stores the value even where it equals the default.
    /// </summary>
    Force = 8
}
