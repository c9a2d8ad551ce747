using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// The environments timelines come from, as TimelineEnvironment documents (id: the environment id). Each is given a
/// display name that no other has: its device name, with " (2)", " (3)" … after it where devices share a name.
/// </summary>
public class TimelineEnvironmentDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    public async Task<TimelineEnvironment[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var environments = await documentDatabase.GetAsync<TimelineEnvironment>(DocumentQuery.All, cancellationToken)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return environments.OrderBy(EnvironmentId, StringComparer.Ordinal).Select(e =>
        {
            var name = e.Environment.GetValueOrDefault("deviceSystemName") ?? EnvironmentId(e);
            var displayName = name;
            for (var i = 2; !used.Add(displayName); i++)
            {
                displayName = $"{name} ({i})";
            }

            return e with { DeviceDisplayName = displayName };
        }).ToArray();
    }

    public async Task<TimelineEnvironment?> GetAsync(string environmentId, CancellationToken cancellationToken = default) =>
        (await GetAllAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(e => EnvironmentId(e) == environmentId);

    public Task SaveAsync(TimelineEnvironment environment, CancellationToken cancellationToken = default) =>
        documentDatabase.UpdateAsync(environment, cancellationToken);

    /// <summary>
    /// Whether the two say the same of their environment: the same values by name (names ignoring case).
    /// </summary>
    public static bool EnvironmentsEqual(SystemEnvironment? environment, SystemEnvironment? other) =>
        environment == null || other == null
            ? environment == other
            : environment.Count == other.Count && environment.All(e => other.TryGetValue(e.Key, out var value) && value == e.Value);

    void IDocumentDatabase.Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<TimelineEnvironment>()
            .SetDocumentType("TimelineEnvironment")
            .SetComputedId(EnvironmentId)
            .SetOwner(e => e.OwnerId)
            .DoNotSerialize(e => e.DeviceDisplayName));
    }

    private static string EnvironmentId(TimelineEnvironment environment) =>
        environment.Environment.GetValueOrDefault("environmentId") ?? "";
}
