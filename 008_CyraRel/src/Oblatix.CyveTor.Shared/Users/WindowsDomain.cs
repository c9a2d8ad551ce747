/*
 * Holds a domain's SID string, optional DNS name and NetBIOS name.
 */
namespace Oblatix.CyveTor.Server.Users;

public sealed record WindowsDomain(string SecurityIdentifier, string? DnsName, string NetbiosName);
