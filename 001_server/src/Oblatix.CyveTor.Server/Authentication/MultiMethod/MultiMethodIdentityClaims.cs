namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// The method-identity reference stored on a MultiMethod principal. The MethodType says which authentication
/// method the bound account belongs to and ExternalKey is that method's external (or key) identifier.
/// </summary>
public sealed record MultiMethodIdentityClaims(string MethodType, string ExternalKey);
