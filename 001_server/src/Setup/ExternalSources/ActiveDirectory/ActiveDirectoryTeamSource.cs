/*
 * Names the Active Directory source, which is the registry key for its reader, and builds create
 * requests carrying a domain and group SID as JSON details.
 */
using System.Text.Json;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;

public static class ActiveDirectoryTeamSource
{
    public static readonly string Name = "ActiveDirectory";

    public static CreateExternalTeamSource CreateExternalGroupSource(string domainName, string groupSid)
    {
        return new CreateExternalTeamSource(Name,
            new ActiveDirectoryTeamSourceDetails(domainName, groupSid).ToDotNetJson());
    }
}
