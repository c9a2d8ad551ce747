/*
 * Describes password sign-in to the method registry as a built-in method that is not
 * directory-backed, always supported and enabled by default. It counts as configured and returns
 * the same descriptor whatever settings it is given.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;

/// <summary>
/// Registration-only descriptor for password authentication.
/// </summary>
public class PasswordAuthMethodProvider : IAuthMethodProvider
{
    public string MethodType
    {
        get => "password";
    }

    public bool IsDirectoryBacked
    {
        get => false;
    }

    public bool CanLinkByEmail
    {
        get => false;
    }

    public bool IsSupportedByHost
    {
        get => true;
    }

    public bool IsEnabledByDefault
    {
        get => true;
    }

    public bool IsConfigured(AuthMethodSettings settings)
    {
        return true;
    }

    public static string? CreateExternalKey(string signInEmail)
    {
        return string.IsNullOrWhiteSpace(signInEmail) ? null : signInEmail.Trim().ToUpperInvariant();
    }

    public AuthMethodDescriptor? CreateDescriptor(AuthMethodSettings settings)
    {
        return new AuthMethodDescriptor(
            DisplayName: "Email and password",
            SignInUrl: "/sign-in");
    }
}
