using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Plugins;

/// <summary>
/// Serves each installed plugin's web files: <c>{branch}/{plugin}/{file}</c> is the file
/// <c>&lt;application&gt;/Plugins/{plugin}/wwwroot/{file}</c>; nothing else of a plugin's folder is reachable.
/// </summary>
public static class PluginStaticFilesExtensions
{
    public static IApplicationBuilder UsePluginStaticFiles(this IApplicationBuilder app)
    {
        var pluginsDir = Path.Combine(Paths.ApplicationDir, "Plugins");
        if (Directory.Exists(pluginsDir))
        {
            foreach (var pluginDir in Directory.GetDirectories(pluginsDir))
            {
                var webRoot = Path.Combine(pluginDir, "wwwroot");
                if (Directory.Exists(webRoot))
                {
                    app.Map("/" + Path.GetFileName(pluginDir), pluginApp =>
                        pluginApp.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(webRoot) }));
                }
            }
        }
        return app;
    }
}
