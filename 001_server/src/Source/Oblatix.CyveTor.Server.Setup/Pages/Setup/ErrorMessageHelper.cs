/*
 * Defines an exception that carries a translation key and a helper that turns an exception into
 * display text.
 */
using System;
using Oblatix.CyveTor.Shared.TranslationServices;
namespace Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;

[Serializable]
public class UserDisplayException : Exception
{
    /// <summary>
    /// The key is looked up in the translation when the exception reaches
    /// ErrorMessageHelper.GetMessage.
    /// </summary>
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

public static class ErrorMessageHelper
{
    public static string GetMessage(this Exception exception, Translation translation)
    {
        // Only the exact UserDisplayException type is translated. Subclasses and all other
        // exceptions return their raw Message instead.
        if (exception.GetType() == typeof(UserDisplayException)) 
            return (exception as UserDisplayException) != null ? translation.Mapper[(exception as UserDisplayException)!.TranslationKey] : translation.Mapper["somethingWentWrong"];
        return exception.Message;
    }
}
