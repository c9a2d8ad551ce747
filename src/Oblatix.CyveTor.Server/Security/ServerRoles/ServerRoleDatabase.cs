/*
 * Stores role memberships as cached documents, one per member id and resource role key, and
 * changes them in batches. Every change reads the full membership list, works out which documents
 * to create or delete, and passes them to WriteAsync. WriteAsync writes them and then clears
 * AuthorizerCache, so new tokens reflect the new roles. Configure must run before any other
 * method, because it creates the cached database.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

/// <summary>
/// Who has which role on which resource: one ServerRoleMember document a user and resource role (key: the resource
/// role, owner: the user). Changes drop the authorization cache.
/// </summary>
public class ServerRoleDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, AuthorizerCache authorizerCache) : IDocumentDatabase
{
    /// <summary>
    /// Assigned only in Configure; until then it is null, and any call would fail.
    /// </summary>
    private DocumentDatabaseWithCaching<ServerRoleMember, string, MemberDocument> _documentDatabase = null!;

    public async Task<ServerRoleMember[]> GetServerRoleMembersAsync(CancellationToken cancellationToken = default) =>
        await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Filters the whole cached list down to the members of one resource role.
    /// </summary>
    public async Task<int[]> GetServerRoleMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken) =>
        (await GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false))
        .Where(m => m.ResourceRoleKey.Equals(resourceRoleKey)).Select(m => m.MemberId).ToArray();

    public async Task AddMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
    {
        var existing = await GetServerRoleMembersAsync(resourceRoleKey, cancellationToken).ConfigureAwait(false);
        // Distinct and Except leave out ids given twice or already present: with members {1,2},
        // given {2,3,3} creates only 3.
        await WriteAsync(memberIds.Distinct().Except(existing).Select(id => DocumentDatabaseBatchCommand.Create(new ServerRoleMember(id, resourceRoleKey))), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ids that are not members are ignored; only existing documents of the role are deleted.
    /// </summary>
    public async Task RemoveMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds) =>
        await WriteAsync((await GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false))
            .Where(m => m.ResourceRoleKey.Equals(resourceRoleKey) && memberIds.Contains(m.MemberId))
            .Select(DocumentDatabaseBatchCommand.Delete), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Makes the given users the only members of the resource role.
    /// </summary>
    public async Task SetMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
    {
        var existing = await GetServerRoleMembersAsync(resourceRoleKey, cancellationToken).ConfigureAwait(false);
        // With members {1,2}, given {2,3} deletes 1, creates 3 and leaves 2 alone, all in one
        // batch. An empty list removes every member.
        await WriteAsync(existing.Except(memberIds).Select(id => DocumentDatabaseBatchCommand.Delete(new ServerRoleMember(id, resourceRoleKey)))
            .Concat(memberIds.Distinct().Except(existing).Select(id => DocumentDatabaseBatchCommand.Create(new ServerRoleMember(id, resourceRoleKey)))),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the user from every resource role at once.
    /// </summary>
    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) =>
        await WriteAsync((await GetServerRoleMembersAsync(cancellationToken).ConfigureAwait(false))
            .Where(m => m.MemberId == userId).Select(DocumentDatabaseBatchCommand.Delete), cancellationToken).ConfigureAwait(false);

    private async Task WriteAsync(IEnumerable<DocumentDatabaseBatchCommand<ServerRoleMember>> commands, CancellationToken cancellationToken)
    {
        var batch = commands.ToArray();
        // An empty batch neither writes nor clears the cache, so a change that alters nothing
        // keeps the cached tokens.
        if (batch.Length > 0)
        {
            await _documentDatabase.ExecuteBatchAsync(batch, cancellationToken).ConfigureAwait(false);
            await authorizerCache.InvalidateCacheAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    void IDocumentDatabase.Configure()
    {
        // The id joins role key and member id, so each pair is one document, and the owner is the
        // member id as an invariant string.
        var configuration = DocumentConfiguration.Create<MemberDocument>()
            .SetDocumentType("ServerRoleMember")
            .SetComputedId(d => Id(d.ResourceRoleKey, d.MemberId))
            .SetComputedKey(d => d.ResourceRoleKey)
            .SetComputedOwner(d => d.MemberId.ToString(CultureInfo.InvariantCulture));
        // Maps documents to members and back, parsing the role key from its stored string and
        // formatting it again on write, with each member's id computed the same way as the
        // document id.
        _documentDatabase = documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create<ServerRoleMember, string, MemberDocument>(
            configuration,
            d => new ServerRoleMember(d.MemberId, ResourceRoleKey.Parse(d.ResourceRoleKey)),
            id => id,
            m => new MemberDocument(m.MemberId, m.ResourceRoleKey.Format()),
            id => id,
            m => Id(m.ResourceRoleKey.Format(), m.MemberId),
            _ => RandomSequence.CreateNew(),
            _ => default,
            TimeSpan.FromMinutes(5)));
    }

    /// <summary>
    /// Role key "x" with member 7 gives the id "x|7".
    /// </summary>
    private static string Id(string resourceRoleKey, int memberId) => resourceRoleKey + "|" + memberId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The stored form of a membership, with the role key as its formatted string.
    /// </summary>
    public record MemberDocument(int MemberId, string ResourceRoleKey);
}
