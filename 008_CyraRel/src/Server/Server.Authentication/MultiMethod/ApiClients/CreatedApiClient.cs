namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiClients;

/// <summary>
/// An API client after registration, with its <see cref="Secret" /> when it has one.
/// </summary>
public record CreatedApiClient(
	ApiClient Client,
	string? Secret);
