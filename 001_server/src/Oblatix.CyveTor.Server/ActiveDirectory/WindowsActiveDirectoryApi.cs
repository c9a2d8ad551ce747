/*
 * Reads the current forest's domains, a domain's security groups, and one group with its members
 * from Active Directory through System.DirectoryServices, and wraps each call in a profiler task.
 * GetDomains and GetGroups are iterators. Their profiler scope, forest, context and searcher are
 * created only when a caller starts enumerating, and they stay open until the enumeration ends or
 * the enumerator is disposed. GetGroup runs at once and returns a complete record.
 */
using System.Runtime.Versioning;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.ActiveDirectory;

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
    public IEnumerable<ActiveDirectoryDomain> GetDomains()
    {
        // In an iterator, this scope opens on the first MoveNext, not when GetDomains is called.
        using var _ = Profiler.Task("WindowsActiveDirectoryApi.GetDomains");

        using var forest = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest();

        foreach (System.DirectoryServices.ActiveDirectory.Domain domain in forest.Domains)
        {
            yield return new ActiveDirectoryDomain(domain.Name);
        }
    }

    public IEnumerable<ActiveDirectoryGroup> GetGroups(string domainName)
    {
        using var _ = Profiler.Task("WindowsActiveDirectoryApi.GetGroups");
        using var context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, domainName);
        using var groupPrincipal = new System.DirectoryServices.AccountManagement.GroupPrincipal(context);
        using var searcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher(groupPrincipal);

        // A null IsSecurityGroup counts as false, so groups of unknown type are skipped along with
        // distribution groups.
        foreach (var searchResult in searcher.FindAll().OfType<System.DirectoryServices.AccountManagement.GroupPrincipal>().Where(g => g.IsSecurityGroup.GetValueOrDefault()))
        {
            // Users stay null in listings; call GetGroup with includeUsers to load members.
            yield return new ActiveDirectoryGroup(searchResult.Sid.ToString(), searchResult.Name, null);
        }
    }

    public ActiveDirectoryGroup GetGroup(string domainName, string groupSid, bool includeUsers)
    {
        using var _ = Profiler.Task($"WindowsActiveDirectoryApi.GetGroup ({includeUsers})");
        using var context = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, domainName);
        using var groupPrincipal = System.DirectoryServices.AccountManagement.GroupPrincipal.FindByIdentity(context, System.DirectoryServices.AccountManagement.IdentityType.Sid, groupSid);

        // An unknown SID in the domain yields null rather than an exception, so callers must check
        // for it.
        if (groupPrincipal is null)
        {
            return null;
        }

        return new ActiveDirectoryGroup(groupPrincipal.Sid.ToString(), groupPrincipal.Name,
            includeUsers
                ? groupPrincipal.GetMembers(recursive: true).OfType<System.DirectoryServices.AccountManagement.UserPrincipal>()
                    .Select(userPrincipal => new ActiveDirectoryUser(userPrincipal.Sid.ToString(), userPrincipal.Name, userPrincipal.UserPrincipalName))
                    .ToArray()
                : null);
    }
}
