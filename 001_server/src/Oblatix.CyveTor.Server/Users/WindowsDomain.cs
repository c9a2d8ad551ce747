/*
 * Holds a Windows domain's DNS and NetBIOS names and an optional security identifier string.
 */
using Oblatix.CyveTor.Shared.Windows;
using System.DirectoryServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Users;

public sealed record WindowsDomain(string? SecurityIdentifier, string DnsName, string NetbiosName);
