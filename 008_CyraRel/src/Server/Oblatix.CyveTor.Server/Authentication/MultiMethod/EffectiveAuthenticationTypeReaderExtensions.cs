/*
 * Extension methods that check whether the effective authentication type equals "MultiMethod" and
 * guard requests by mode. Both assertions throw NotFoundException with the request name, so a
 * request that does not fit the current mode is reported as not found.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class EffectiveAuthenticationTypeReaderExtensions
{
    public static bool IsMultiMethod(this IEffectiveAuthenticationTypeReader reader)
    {
        return reader.Value == "MultiMethod";
    }

    public static void AssertMultiMethod(this IEffectiveAuthenticationTypeReader reader, string requestName)
    {
        if (reader.Value != "MultiMethod")
        {
            throw new NotFoundException($"Request '{requestName}' not found");
        }
    }

    /// <summary>
    /// Null or any value other than "MultiMethod" passes as legacy.
    /// </summary>
    public static void AssertLegacy(this IEffectiveAuthenticationTypeReader reader, string requestName)
    {
        if (reader.Value == "MultiMethod")
        {
            throw new NotFoundException($"Request '{requestName}' not found");
        }
    }
}
