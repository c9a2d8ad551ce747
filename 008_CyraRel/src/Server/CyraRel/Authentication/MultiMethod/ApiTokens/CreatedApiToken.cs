using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

/// <summary>
/// An API token that was just created. The <see cref="Value"/> is shown only when the token is created:
/// the server stores a SHA-256 hash of the value, so it cannot be shown afterwards.
/// </summary>
public record CreatedApiToken(
    ApiToken Token,
    ServerUser User,
    string Value);
