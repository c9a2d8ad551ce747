/*
 * Builds a notification's display text by looking up a translation key and then substituting
 * placeholder values into the result.
 */
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Notifications;

public class NotificationExtensions
{
	public static string GetTranslatedMessageFromValues(Translation translation, string contentTranslationKey, IReadOnlyDictionary<string, string>? translationValues)
	{
		// An unknown key falls back to the key itself, so the text is never null.
		var content = translation.Mapper.GetValueOrDefault(contentTranslationKey) ?? contentTranslationKey;

		if (translationValues != null)
		{
			// Each pair is a plain substring replace applied in enumeration order, e.g. "{n} new"
			// with {"{n}": "3"} gives "3 new".
			content = translationValues.Aggregate(content, (current, values) => current.Replace(values.Key, values.Value));
		}

		return content;
	}
}
