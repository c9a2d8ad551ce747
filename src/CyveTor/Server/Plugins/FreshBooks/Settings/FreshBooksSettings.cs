namespace CyveTor.Server.Plugins.FreshBooks.Settings;

/// <summary>
/// The FreshBooks business the plugin syncs with (its accounting account id and business id), and whether
/// completed projects are offered too.
/// </summary>
public record FreshBooksSettings(string AccountId, int BusinessId, bool ShowCompletedProjects);
