using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// One registered authentication method.
/// </summary>
public interface IAuthMethodProvider
{
    /// <summary>
    /// Must match <see cref="ServerUserAuthMethod.Type"/> exactly.
    /// </summary>
    string MethodType { get; }

    bool IsDirectoryBacked { get; }
    bool CanLinkByEmail { get; }
    bool IsSupportedByHost { get; }
    bool IsEnabledByDefault { get; }

    /// <summary>
    /// Settings are passed on each call, not held, so each answer follows the settings given.
    /// </summary>
    bool IsConfigured(AuthMethodSettings settings);
    AuthMethodDescriptor CreateDescriptor(AuthMethodSettings settings);
}
