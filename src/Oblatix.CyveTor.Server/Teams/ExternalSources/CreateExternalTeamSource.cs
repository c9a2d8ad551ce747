namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

/// <summary>
/// What a new external team is made from: the source's name and the source details as a JSON object text.
/// </summary>
public record CreateExternalTeamSource(string SourceName, string CreateTeamSourceDetails);
