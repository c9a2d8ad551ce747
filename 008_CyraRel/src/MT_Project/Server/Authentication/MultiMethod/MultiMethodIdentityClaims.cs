/*
 * Holds a method type and an external key as one immutable value.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public sealed record MultiMethodIdentityClaims(string MethodType, string ExternalKey);
