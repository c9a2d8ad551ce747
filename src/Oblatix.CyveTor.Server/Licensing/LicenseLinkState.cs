namespace Oblatix.CyveTor.Server.Licensing;

/// <summary>
/// Whether the server's license is linked to a service token.
/// </summary>
internal enum LicenseLinkState
{
    NotLinked,
    Linked
}
