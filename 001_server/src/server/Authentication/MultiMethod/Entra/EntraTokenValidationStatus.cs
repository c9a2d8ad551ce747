/*
 * Lists token validation outcomes, separating bad tokens from unreachable metadata or keys.
 */
namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.Entra;

public enum EntraTokenValidationStatus
{
    Succeeded,

    InvalidToken,

    MetadataUnavailable,

    SigningKeysUnavailable
}
