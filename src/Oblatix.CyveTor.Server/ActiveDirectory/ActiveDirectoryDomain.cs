namespace Oblatix.CyveTor.Server.ActiveDirectory;

/// <summary>
/// An Active Directory domain, by its DNS name.
/// </summary>
public record ActiveDirectoryDomain(string Name);
