/*
 * Lists domains and a domain's groups, and finds one group by SID, optionally with its users.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;

public interface IActiveDirectoryApi
{
    IEnumerable<ActiveDirectoryDomain> GetDomains();

    IEnumerable<ActiveDirectoryGroup> GetGroups(string domainName);

    ActiveDirectoryGroup GetGroup(string domainName, string groupSid, bool includeUsers);
}
