namespace Oblatix.CyveTor.Shared.Localization.Server;

/// <summary>
/// The translation keys of the server roles; a role's name is the text of <c>administration.permissions.</c> + its key.
/// </summary>
public static class ServerRole_TranslationKey
{
    public const string Administrator = "Administrator";
    public const string ContentReader = "ContentReader";
    public const string ContentEditor = "ContentEditor";
    public const string RegularUser = "RegularUser";
    public const string NoUiPermissions = "NoUiPermissions";
}
