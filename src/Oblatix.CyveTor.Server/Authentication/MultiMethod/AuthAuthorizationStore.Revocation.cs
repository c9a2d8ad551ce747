namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// The revocation part of the OpenIddict authorization store: revoked authorizations keep their documents with the
/// status <c>revoked</c>, which ends the tokens issued under them.
/// </summary>
public partial class AuthAuthorizationStore
{
    /// <summary>
    /// Revokes each authorization; every one is tried, and the failures are thrown together afterwards.
    /// </summary>
    /// <returns>The number of authorizations revoked.</returns>
    private async Task<long> RevokeMatchingAsync(IAsyncEnumerable<AuthAuthorization> authorizations,
        CancellationToken cancellationToken)
    {
        var matching = await authorizations.ToArrayAsync(cancellationToken).ConfigureAwait(false);
        var revoked = 0L;
        var errors = new List<Exception>();
        foreach (var authorization in matching)
        {
            cancellationToken.ThrowIfCancellationRequested();
            authorization.Status = "revoked";
            try
            {
                await UpdateAsync(authorization, cancellationToken).ConfigureAwait(false);
                revoked++;
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }

        return errors.Count == 0 ? revoked : throw new AggregateException(errors);
    }
}
