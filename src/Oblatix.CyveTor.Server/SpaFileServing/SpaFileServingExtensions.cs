using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SpaServices;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.SpaFileServing;

/// <summary>
/// Configures how the web client's default page (<c>index.html</c> of the SPA root) answers the routes of the web
/// client: its <c>&lt;base href&gt;</c> follows the request's path base, and browsers must revalidate it each time.
/// </summary>
public static class SpaFileServingExtensions
{
    public static void ConfigureSpaFileServing(this SpaOptions options, IHttpContextAccessor httpContextAccessor, string rootPath)
    {
        options.DefaultPage = "/index.html";
        options.DefaultPageStaticFileOptions = new StaticFileOptions
        {
            FileProvider = new SpaDefaultPageFileProvider(rootPath, httpContextAccessor),
            OnPrepareResponse = context =>
                context.Context.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true }
        };
    }
}
