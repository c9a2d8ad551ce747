namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// Which users: all, or those with the ids or the type and key; archived users are included unless excluded,
/// users marked as deleted only where included.
/// </summary>
public sealed record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    public IReadOnlyList<int>? UserIds { get; private init; }
    public (string UserType, string UserKey)? TypeAndKey { get; private init; }
    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { TypeAndKey = (userType, userKey) };
}
