/*
 * Describes the email-and-password sign-in method as an auth method provider and registers it in
 * Autofac as a singleton. The method is always treated as configured and enabled by default, and
 * it cannot link accounts by email. Its external key is the sign-in email in a normalized form.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;

using Autofac;

public class PasswordAuthMethodProvider : IAuthMethodProvider
{
    public const string MethodType = "password";
    string IAuthMethodProvider.MethodType => MethodType;
    public bool IsDirectoryBacked => false;
    public bool CanLinkByEmail => false;
    public bool IsSupportedByHost => true;
    public bool IsEnabledByDefault => true;

    public bool IsConfigured(AuthMethodSettings settings)
    {
        return true;
    }

    public static string? CreateExternalKey(string? signInEmail)
    {
        return string.IsNullOrWhiteSpace(signInEmail) ? null : signInEmail.Trim().ToUpperInvariant();
    }

    public AuthMethodDescriptor CreateDescriptor(AuthMethodSettings settings)
    {
        return new AuthMethodDescriptor("Email and password", "/sign-in", null, null, null, null);
    }
}

public static class PasswordMethodConfigurationExtensions
{
    public static ContainerBuilder RegisterPasswordMethod(this ContainerBuilder builder)
    {
        // One provider instance is shared by every resolve of IAuthMethodProvider.
        builder.RegisterType<PasswordAuthMethodProvider>().As<IAuthMethodProvider>().SingleInstance();
        return builder;
    }
}
