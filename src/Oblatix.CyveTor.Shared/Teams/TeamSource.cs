using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// Where an external team gets its members: the source's name (e.g. <c>ActiveDirectory</c>) and the details its
/// reader needs to find the team there (e.g. domain and group SID).
/// </summary>
public sealed record TeamSource(string SourceName, ReadOnlyJsonObject Details);
