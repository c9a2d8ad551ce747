using Microsoft.AspNetCore.Builder;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.PathBaseHandling;

/// <summary>
/// Serves the server under its virtual directory (setting <c>web.host.virtualDir</c>): requests under it get it as
/// their path base, as HTTP.sys does for its URL prefix.
/// </summary>
public static class PathBaseHandlingExtensions
{
    public static IApplicationBuilder UsePathBaseHandling(this IApplicationBuilder app, IGlobalAppSettingsSnapshot settings)
    {
        var virtualDir = (settings.Get<string>("web.host.virtualDir") ?? string.Empty).Trim('/');
        if (virtualDir.Length == 0)
            return app;

        ApplicationLog.WriteInfo($"Path base set: /{virtualDir}");
        return app.UsePathBase("/" + virtualDir);
    }
}
