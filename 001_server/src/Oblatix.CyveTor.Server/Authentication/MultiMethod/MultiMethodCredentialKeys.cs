using Microsoft.IdentityModel.Tokens;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// The signing key and the encryption key the authorization server uses for its tokens.
/// </summary>
public record MultiMethodCredentialKeys(RsaSecurityKey SigningKey, RsaSecurityKey EncryptionKey);
