/*
 * Administers API tokens: it lists, creates, renames and deletes them, and each public method
 * first checks that the caller's authorization token allows managing API tokens. Creating a token
 * validates the name and the optional UTC expiry, and checks that the target user is an active
 * MultiMethod user. It then holds that user's delete lock while storing only the hash of a freshly
 * generated value, and returns the plain value once. Renaming and deleting look the token up first
 * and throw NotFoundException when it is absent.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

/// <summary>
/// The implementation of the API token administration: access is restricted to those authorized to manage API tokens.
/// </summary>
public class ApiTokenService
{
    private readonly ApiTokenDatabase _apiTokenDatabase;
    private readonly ApiUsageDatabase _apiUsageDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserAccessor _userAccessor;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly TimeProvider _timeProvider;

    public ApiTokenService(
        ApiTokenDatabase apiTokenDatabase,
        ApiUsageDatabase apiUsageDatabase,
        IUserDatabase userDatabase,
        IUserAccessor userAccessor,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        TimeProvider timeProvider)
    {
        _apiTokenDatabase = apiTokenDatabase;
        _apiUsageDatabase = apiUsageDatabase;
        _userDatabase = userDatabase;
        _userAccessor = userAccessor;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Gets all API tokens of the server, without their values.
    /// </summary>
    public async Task<IReadOnlyList<ApiToken>> GetAllAsync(CancellationToken cancellationToken)
    {
        // The profiling scope is disposed when the method returns, so it covers the authorization
        // check and the database read.
        using var _ = Profiler.Task("ApiTokenService.GetAll");

        // Authorization comes before any database access, so an unauthorized caller learns nothing
        // about stored tokens.
        AssertCanManageApiTokens();

        return await _apiTokenDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates an API token of a user. The token value is returned only this once.
    /// </summary>
    public async Task<CreatedApiToken> CreateAsync(
        int userId, string name, DateTime? expiresUtcTime, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiTokenService.Create");

        AssertCanManageApiTokens();

        var validName = ValidateName(name);
        // The Kind check comes before the comparison below, because DateTime comparison uses ticks
        // alone and would treat a Local or Unspecified time as if it were UTC.
        if (expiresUtcTime.HasValue && expiresUtcTime.Value.Kind != DateTimeKind.Utc)
            throw new ArgumentValidationException("The expiry must be a UTC time.");

        var utcNow = _timeProvider.GetUtcDateTimeNow();
        // With no expiry, the lifted comparison of a null DateTime yields false, so a token
        // without expiry is accepted; an expiry equal to the current instant is rejected.
        if (expiresUtcTime <= utcNow)
            throw new ArgumentValidationException("The expiry must be in the future.");

        var user = await _userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);
        // A missing user, a user of another type and an inactive user all produce the same error.
        if (user == null || user.UserType != "MultiMethod" || user.ActiveStatus != ActiveStatus.Active)
            throw new ArgumentValidationException($"User {userId} is not an active user.");

        // Deleting the user cannot be allowed to remove the token between the check and the save,
        // because the new token would be a token of a user that doesn't exist.
        using var userDeleteLock = await _userDatabase.LockDeleteAsync(userId, cancellationToken).ConfigureAwait(false);

        var value = ApiTokenValue.Generate();
        // The null ID lets the database assign one, and the returned token carries it; the record
        // stores only the hash of the value.
        var token = await _apiTokenDatabase.SaveAsync(new ApiToken(
            null,
            ApiTokenValue.Hash(value),
            user.UserId,
            validName,
            CreatedByStamp.ForUser(_userAccessor.User),
            utcNow,
            expiresUtcTime), cancellationToken).ConfigureAwait(false);

        // This is the only place the plain value leaves the service.
        return new CreatedApiToken(token, user, value);
    }

    /// <summary>
    /// Renames an API token.
    /// </summary>
    public async Task<ApiToken> RenameAsync(string tokenId, string name, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiTokenService.Rename");

        AssertCanManageApiTokens();

        var validName = ValidateName(name);
        var token = await GetTokenAsync(tokenId, cancellationToken).ConfigureAwait(false);

        // The with expression copies the token and changes only Name, so saving keeps its ID,
        // hash, user and expiry.
        return await _apiTokenDatabase.SaveAsync(token with { Name = validName }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes an API token.
    /// </summary>
    public async Task DeleteAsync(string tokenId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ApiTokenService.Delete");

        AssertCanManageApiTokens();

        var token = await GetTokenAsync(tokenId, cancellationToken).ConfigureAwait(false);
        await _apiTokenDatabase.DeleteAsync(token, cancellationToken).ConfigureAwait(false);
        // Usage records are removed under the kind "token" and the token's ID, which a token
        // loaded from the database is required to have.
        await _apiUsageDatabase.DeleteAsync("token", token.Id.MustNotBeNull(), cancellationToken).ConfigureAwait(false);
    }

    private void AssertCanManageApiTokens()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageApiTokens);
    }

    private async Task<ApiToken> GetTokenAsync(string tokenId, CancellationToken cancellationToken)
    {
        return await _apiTokenDatabase.GetAsync(tokenId, cancellationToken).ConfigureAwait(false)
               ?? throw new NotFoundException($"API token {tokenId} not found.");
    }

    private static string ValidateName(string name)
    {
        // Surrounding whitespace is dropped, so "  build bot " is saved as "build bot", and a name
        // of only spaces is rejected as empty.
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
            throw new ArgumentValidationException("The name is required.");

        return trimmed;
    }
}
