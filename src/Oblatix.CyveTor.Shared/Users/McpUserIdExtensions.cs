using System.Globalization;

namespace Oblatix.CyveTor.Shared.Users;

public static class McpUserIdExtensions
{
    /// <summary>
    /// The opaque id MCP tools give the user: a multi-method user's generated key, which no rename or new sign-in method
    /// changes; for users of the older sign-in systems, whose keys are a SID or an email, the server's numeric user id.
    /// </summary>
    public static string GetMcpUserId(this ServerUser user) =>
        user.UserType == ServerUserType.MultiMethod ? user.UserKey : user.UserId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The user's one sign-in name: the username of the older sign-in systems, or the username shared by all of a
    /// multi-method user's sign-in methods; null where the methods have different usernames or there are none.
    /// </summary>
    public static string? GetSingleMethodUsername(this ServerUser user)
    {
        if (user.UserType != ServerUserType.MultiMethod)
        {
            return user.Username;
        }

        var usernames = (user.AuthMethods?.Select(method => method.Username) ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return usernames.Length == 1 ? usernames[0] : null;
    }
}
