/*
 * Describes a notification to create, either for one user or for the whole system. The static
 * factories fill the fields that differ between plain user, in-progress user and system
 * notifications and leave the rest null.
 */
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// A null UserId goes with IsSystem true, as in System; the user factories set a user id and
/// IsSystem false.
/// </summary>
public record CreateNotification(
	int? UserId,
	bool IsSystem,
	string Key,
	NotificationType Type,
	string Url,
	string CancelKey,
	string ContentTranslationKey,
	string ErrorContentTranslationKey,
	IReadOnlyDictionary<string, string> TranslationValues)
{
	public static CreateNotification User(
		int userId,
		string key,
		NotificationType type,
		string url,
		string contentTranslationKey,
		IReadOnlyDictionary<string, string> translationValues)
	{
		return new CreateNotification(userId, false, key, type, url, null, contentTranslationKey, null, translationValues);
	}

	/// <summary>
	/// Type is fixed to InProgress, and of the three factories only this one sets CancelKey and
	/// ErrorContentTranslationKey.
	/// </summary>
	public static CreateNotification UserInProgress(
		int userId,
		string key,
		string url,
		string cancelKey,
		string contentTranslationKey,
		string errorContentTranslationKey,
		IReadOnlyDictionary<string, string> translationValues)
	{
		return new CreateNotification(
			userId,
			false,
			key,
			NotificationType.InProgress,
			url,
			cancelKey,
			contentTranslationKey,
			errorContentTranslationKey,
			translationValues);
	}

	public static CreateNotification System(
		string key,
		NotificationType type,
		string url,
		string contentTranslationKey,
		IReadOnlyDictionary<string, string> translationValues)
	{
		return new CreateNotification(null, true, key, type, url, null, contentTranslationKey, null, translationValues);
	}

	/// <summary>
	/// Data is not a constructor parameter, so the factories leave it null; it is set only through
	/// an object initializer or a with expression.
	/// </summary>
	public IReadOnlyDictionary<string, string> Data { get; init; }
}
