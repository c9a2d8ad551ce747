using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Hosting.ServerStarting;
using Oblatix.CyveTor.Shared.Ioc.Autofac;

namespace Oblatix.CyveTor.Server.Hosting;

/// <summary>
/// TEMPORARY: stands in for 001_server/src/Startup.cs until the web area brings that file (and the ~300 files it
/// needs) into the build; deleted then, with StartupServicesStateAccessor.cs beside it. Same statics and
/// constructor; its pipeline holds the built first-commit middleware, in Startup.cs's order.
/// </summary>
public class Startup
{
    public static IContainer Container { get; set; }

    public static List<Assembly> ApplicationParts { get; } = new();

    public Startup(IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
    {
    }

    public IServiceProvider ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        var containerBuilder = new ContainerBuilder();
        containerBuilder.Populate(services);
        containerBuilder.UpdateContainer(Container);
        return new AutofacServiceProvider(Container);
    }

    public void Configure(IApplicationBuilder app)
    {
        app.UseMiddleware<ServerStartingMiddleware>();
        app.UseMiddleware<ApiHomeMiddleware>();
    }
}
