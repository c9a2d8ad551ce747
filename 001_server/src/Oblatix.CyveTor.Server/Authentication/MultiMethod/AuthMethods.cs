/*
 * Describes one sign-in method by its name, its sign-in path and optional provider settings.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public record AuthMethodDescriptor(string Name, string SignInPath, string? Prompt = null, string? Authority = null, string? NativeClientId = null, string? TenantId = null);
