using System.Reflection;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Web;

/// <summary>
/// The server's web host: built by <see cref="Initialize{TStartup}"/>, listening after <see cref="Start"/>.
/// </summary>
public interface IWebHost : IDisposable
{
    /// <summary>
    /// The address it listens on; null until it has started.
    /// </summary>
    string Url { get; }

    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class;

    bool Start();

    void Stop(string reason);
}
