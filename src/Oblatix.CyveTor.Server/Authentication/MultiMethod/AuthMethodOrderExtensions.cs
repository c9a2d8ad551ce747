using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Orders sign-in methods the way they are shown: password, Windows, Microsoft Entra ID, then any other type; the
/// order among equal types is kept.
/// </summary>
public static class AuthMethodOrderExtensions
{
    private static readonly string[] Priority = ["password", "windows", "entra"];

    public static IEnumerable<T> OrderByPriority<T>(this IEnumerable<T> source, Func<T, string> getMethodType) =>
        source.OrderBy(item => GetRank(getMethodType(item)));

    /// <summary>
    /// Orders a user's methods with those of the default method type first.
    /// </summary>
    public static IEnumerable<ServerUserAuthMethod> OrderByPriority(this IEnumerable<ServerUserAuthMethod> methods,
        string? defaultMethodType = null) =>
        methods.OrderBy(method => method.MethodType == defaultMethodType ? -1 : GetRank(method.MethodType));

    private static int GetRank(string methodType)
    {
        var index = Array.IndexOf(Priority, methodType);
        return index < 0 ? Priority.Length : index;
    }
}
