/*
 * Adds a lookup that returns a method's provider as a directory provider, throwing
 * InvalidOperationException when the type is unknown or not directory-backed.
 */
using System;
using Oblatix.CyveTor.Shared.Authentication.MultiMethod;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class AuthMethodRegistryExtensions
{
	public static IDirectoryAuthMethodProvider GetDirectoryProvider(this AuthMethodRegistry authMethodRegistry, string methodType)
	{
		return authMethodRegistry.FindProvider(methodType) as IDirectoryAuthMethodProvider ?? throw new InvalidOperationException($"Directory lookup is not available for the '{methodType}' sign-in method.");
	}
}
