namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

/// <summary>
/// A team as an external source has it now: its name and the ids of the server's users in it.
/// </summary>
public record ExternalSourceTeam(string Name, IReadOnlySet<int> UserIds);
