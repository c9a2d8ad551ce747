/*
 * Projects a stored notification into the shape returned to the web UI. Every field is copied one
 * to one except Content, which becomes the translated, placeholder-filled text from
 * NotificationExtensions. Create takes an already loaded Translation, so a caller can load it once
 * and reuse it for a whole list, as the controller does.
 */
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Notifications;

public record NotificationViewModel(int Id, 
	int UserId, 
	string Key, 
	NotificationType Type, 
	string Content, 
	string? Url, 
	string? CancelKey, 
	bool IsNew, 
	DateTime CreatedUtcTime, 
	DateTime UpdatedUtcTime, 
	IReadOnlyDictionary<string, string>? Data) 
{
	public static NotificationViewModel Create(Notification notification, Translation translation)
	{
		var content = NotificationExtensions.GetTranslatedMessageFromValues(translation, notification.ContentTranslationKey, notification.TranslationValues);

		return new NotificationViewModel(
			notification.Id,
			notification.UserId,
			notification.Key,
			notification.Type,
			content,
			notification.Url,
			notification.CancelKey,
			notification.IsNew,
			notification.CreatedUtcTime,
			notification.UpdatedUtcTime,
			notification.Data
		);
	}
}
