/*
 * Holds the domain and group SID stored as a team source's JSON details, and parses them back out.
 */
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;

public record ActiveDirectoryTeamSourceDetails(string DomainName, string GroupSid)
{
    public static ActiveDirectoryTeamSourceDetails Create(ReadOnlyJsonObject teamSourceDetails)
    {
        // Values are read with as string, so a missing key and a non-string value both throw.
        var domainName = teamSourceDetails.GetValueOrDefault("domainName") as string
                         ?? throw new InvalidOperationException("Missing domain name");

        var groupSid = teamSourceDetails.GetValueOrDefault("groupSid") as string
                       ?? throw new InvalidOperationException("Missing group SID");

        return new ActiveDirectoryTeamSourceDetails(domainName, groupSid);
    }
}
