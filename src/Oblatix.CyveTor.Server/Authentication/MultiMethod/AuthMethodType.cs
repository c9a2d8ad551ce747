namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Sign-in method types as stored, e.g. in the method key of a token. Earlier versions stored the legacy user types
/// (<c>CyveTor</c>, <c>Windows</c>); they are read as today's lower-case method types.
/// </summary>
public static class AuthMethodType
{
    public static string ReadStored(string storedType) =>
        LegacyMethodTypes.GetMethodType(storedType) ?? storedType.Trim().ToLowerInvariant();
}
