/*
 * Exception that carries a translation key, so setup pages can show a localized message through
 * GetMessage instead of the raw exception text.
 */
namespace Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;

[Serializable]
public class UserDisplayException : Exception
{
    public string TranslationKey { get; }

    public UserDisplayException(string translationKey)
    {
        TranslationKey = translationKey;
    }

    public UserDisplayException(string message, string translationKey) : base(message)
    {
        TranslationKey = translationKey;
    }

    public UserDisplayException(string message, string translationKey, Exception inner) : base(message, inner)
    {
        TranslationKey = translationKey;
    }
}
