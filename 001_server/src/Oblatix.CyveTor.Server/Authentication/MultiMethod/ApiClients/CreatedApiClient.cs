/*
 * Pairs a newly created client with its secret, which is null for native clients.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

public record CreatedApiClient(ApiClient Client, string? Secret);
