namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// A notification the web client shows to one user; system notifications are stored once per administrator.
/// The key identifies it among the user's notifications, so a later one with the same key replaces it.
/// </summary>
public record Notification(
    int Id,
    int UserId,
    string Key,
    NotificationType Type,
    string Url,
    string CancelKey,
    string ContentTranslationKey,
    IReadOnlyDictionary<string, string> TranslationValues,
    IReadOnlyDictionary<string, string> Data,
    bool IsNew,
    DateTime CreatedUtcTime,
    DateTime UpdatedUtcTime);
