/*
 * Produces a random token: a new GUID as 32 hex digits without hyphens.
 */
namespace Oblatix.CyveTor.Server.Security;

public class TokenGenerator
{
    public string Generate()
    {
        return Guid.NewGuid().ToString("N");
    }
}
