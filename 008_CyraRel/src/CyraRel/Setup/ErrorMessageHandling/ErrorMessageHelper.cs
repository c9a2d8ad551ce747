/*
 * Turns an exception into display text: an exception whose exact type is UserDisplayException is
 * looked up by its key in the given translation, and any other exception gives its own Message.
 */
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Setup.ErrorMessageHandling;

public static class ErrorMessageHelper
{
    public static string GetMessage(this Exception exception, Translation translation)
    {
        // Exact type match, so a subclass of UserDisplayException returns its raw Message instead
        // of a translation.
        if (exception.GetType() != typeof(UserDisplayException))
        {
            return exception.Message;
        }

        if (exception is UserDisplayException userDisplayException)
        {
            return translation.Mapper[userDisplayException.TranslationKey];
        }

        return translation.Mapper["somethingWentWrong"];
    }
}
