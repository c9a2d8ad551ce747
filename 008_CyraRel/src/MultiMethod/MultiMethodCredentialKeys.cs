/*
 * Pairs the RSA key used for signing with the one used for encryption.
 */
using Microsoft.IdentityModel.Tokens;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public record MultiMethodCredentialKeys(RsaSecurityKey SigningKey, RsaSecurityKey EncryptionKey);
