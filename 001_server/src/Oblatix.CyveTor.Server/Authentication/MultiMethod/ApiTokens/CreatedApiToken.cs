/*
 * Bundles a newly created API token with its user and value.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;

public record CreatedApiToken(ApiToken Token, ServerUser User, string Value);
