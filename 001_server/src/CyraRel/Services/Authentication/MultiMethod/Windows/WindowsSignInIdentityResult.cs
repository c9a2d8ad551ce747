/*
 * Pairs a Windows sign-in status with an optional resolved identity.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;

public record WindowsSignInIdentityResult(WindowsSignInIdentityStatus Status, AuthMethodIdentity? Identity = null);
