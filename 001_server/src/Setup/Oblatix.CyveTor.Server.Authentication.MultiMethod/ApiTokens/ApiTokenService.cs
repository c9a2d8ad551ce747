/*
 * Admin operations on API tokens, each gated on the ManageUsers operation. Creation validates the
 * name, the expiry and the target user. It then saves the token holding only its hash and returns
 * the plaintext value alongside the saved token. Deletion removes the token first and then its
 * usage records.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public class ApiTokenService(
  ApiTokenDatabase apiTokenDatabase,
  ApiUsageDatabase apiUsageDatabase,
  IUserDatabase userDatabase,
  IUserAccessor userAccessor,
  IAuthorizationTokenAccessor authorizationTokenAccessor,
  TimeProvider timeProvider) {
  public async Task<IReadOnlyList<ApiToken>> GetAllAsync(CancellationToken cancellationToken) {
    using var _ = Profiler.Task("ApiTokenService.GetAll");

    AssertCanManageApiTokens();

    return await apiTokenDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
  }

  public async Task<CreatedApiToken> CreateAsync(int userId, string name, DateTime? expiresUtcTime, CancellationToken cancellationToken) {
    using var _ = Profiler.Task("ApiTokenService.Create");

    AssertCanManageApiTokens();

    var validName = ValidateName(name);

    // Rejects non-UTC kinds before the comparison below, so both sides are UTC.
    if (expiresUtcTime is not null && expiresUtcTime.Value.Kind != DateTimeKind.Utc)
      throw new ArgumentValidationException("The expiry must be a UTC time.");

    var utcNow = timeProvider.GetUtcDateTimeNow();
    // A null expiry makes this lifted comparison false, so tokens without expiry are allowed; with
    // utcNow at 12:00, an expiry of exactly 12:00 is rejected.
    if (expiresUtcTime <= utcNow)
      throw new ArgumentValidationException("The expiry must be in the future.");

    var user = await userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);
    if (user is null || user.UserType != "MultiMethod" || user.ActiveStatus != UserActiveStatus.Active)
      throw new ArgumentValidationException($"User {userId} is not an active user.");

    // Taken only after the user passes the active check and held through the save until the method
    // returns.
    using var userDeleteLock = await userDatabase.LockDeleteAsync(userId, cancellationToken).ConfigureAwait(false);

    // The plaintext exists only in memory and in the returned result; only its hash is stored.
    var value = ApiTokenValue.Generate();

    // Null Id and Timestamp make SaveAsync create a new document.
    var token = await apiTokenDatabase.SaveAsync(new(null, ApiTokenValue.Hash(value), user.UserId, validName,
      CreatedByStamp.ForUser(userAccessor.User), utcNow, expiresUtcTime, null, utcNow), cancellationToken).ConfigureAwait(false);

    return new(token, user, value);
  }

  public async Task<ApiToken> RenameAsync(string tokenId, string name, CancellationToken cancellationToken) {
    using var _ = Profiler.Task("ApiTokenService.Rename");

    AssertCanManageApiTokens();

    var validName = ValidateName(name);
    var token = await GetTokenAsync(tokenId, cancellationToken).ConfigureAwait(false);

    // The copy keeps its Id, so SaveAsync updates it and excludes this token from its own name
    // check.
    return await apiTokenDatabase.SaveAsync(token with {Name = validName}, cancellationToken).ConfigureAwait(false);
  }

  public async Task DeleteAsync(string tokenId, CancellationToken cancellationToken) {
    using var _ = Profiler.Task("ApiTokenService.Delete");

    AssertCanManageApiTokens();

    var token = await GetTokenAsync(tokenId, cancellationToken).ConfigureAwait(false);
    await apiTokenDatabase.DeleteAsync(token, cancellationToken).ConfigureAwait(false);
    // Runs after the token is gone; usage records are addressed by the kind "token" and the token
    // Id.
    await apiUsageDatabase.DeleteAsync("token", token.Id.MustNotBeNull(), cancellationToken).ConfigureAwait(false);
  }

  private void AssertCanManageApiTokens() =>
    authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageUsers);

  private async Task<ApiToken> GetTokenAsync(string tokenId, CancellationToken cancellationToken) {
    var token = await apiTokenDatabase.GetAsync(tokenId, cancellationToken).ConfigureAwait(false);
    return token ?? throw new NotFoundException($"API token {tokenId} not found.");
  }

  private static string ValidateName(string name) {
    // For example, "  CI " becomes "CI", while "   " trims to empty and throws.
    var validName = name.Trim();

    return validName.Length == 0
      ? throw new ArgumentValidationException("The name is required.")
      : validName;
  }
}
