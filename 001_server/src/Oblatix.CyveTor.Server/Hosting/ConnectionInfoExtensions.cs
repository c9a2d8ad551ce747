/*
 * Treats a connection as local when its remote and local addresses are equal; if either address is
 * unknown, it is local when the remote address is missing or loopback.
 */
using Microsoft.AspNetCore.Http;

namespace Oblatix.CyveTor.Server.Hosting
{
    public static class ConnectionInfoExtensions
    {
        public static bool IsLocal(this ConnectionInfo connection)
        {
            if (connection.RemoteIpAddress != null && connection.LocalIpAddress != null)
            {
                return connection.RemoteIpAddress.Equals(connection.LocalIpAddress);
            }

            return connection.RemoteIpAddress == null || System.Net.IPAddress.IsLoopback(connection.RemoteIpAddress);
        }
    }
}
