/*
 * Holds the request path on which RopcgMiddleware serves the token endpoint.
 */
namespace Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg
{
    public class RopcgOptions
    {
        public string? TokenPath { get; set; }
    }
}
