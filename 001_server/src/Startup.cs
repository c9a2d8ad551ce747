/*
 * Sets up the main web app. ConfigureServices registers MVC with Newtonsoft JSON that also reads
 * and writes two vendor JSON media types, along with response compression, SPA files,
 * authentication and MCP services. It then adds these registrations to the already built static
 * Autofac Container and serves the app from it. Configure lays out the middleware order: logging,
 * path base and proxy handling, the starting page gate, static files, decompression, token
 * authentication, routing, the user and header middleware, endpoints, plugin files and finally the
 * SPA fallback. Container and ApplicationParts must be set before ConfigureServices runs, and
 * Configure relies on the SPA root path that ConfigureServices stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.AppInsights;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.CyveTor.Ropcg;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Endpoints;
using Oblatix.CyveTor.Server.CacheHandling;
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.ClientSettings;
using Oblatix.CyveTor.Server.Controllers;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.ErrorStatusCodePage;
using Oblatix.CyveTor.Server.ExceptionHandling;
using Oblatix.CyveTor.Server.Hosting.ServerStarting;
using Oblatix.CyveTor.Server.Logging;
using Oblatix.CyveTor.Server.Mcp;
using Oblatix.CyveTor.Server.PathBaseHandling;
using Oblatix.CyveTor.Server.Plugins;
using Oblatix.CyveTor.Server.Profiling;
using Oblatix.CyveTor.Server.RequestThrottling;
using Oblatix.CyveTor.Server.ResponseHeaders;
using Oblatix.CyveTor.Server.ServerVersioning;
using Oblatix.CyveTor.Server.SpaFileServing;
using Oblatix.CyveTor.Server.Ui;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases.Timelines;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Time.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.SpaServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.FeatureManagement;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.Hosting;

public class Startup
{
    /// <summary>
    /// These vendor types are added to the JSON formatters and to the compressed MIME types, so
    /// versioned requests are parsed and their responses written and compressed.
    /// </summary>
    private const string JsonV2MediaType = "application/vnd.cyvetor.v2+json";
    private const string JsonV3MediaType = "application/vnd.cyvetor.v3+json";

    private readonly IConfiguration _configuration;
    private readonly IWebHostEnvironment _webHostEnvironment;
    /// <summary>
    /// Set in ConfigureServices and read by the SPA branch in Configure, which the host calls
    /// afterwards.
    /// </summary>
    private string _spaRootPath;

    /// <summary>
    /// Must hold a built container before ConfigureServices runs, because settings are resolved
    /// from it and the app's registrations are added to it.
    /// </summary>
    public static IContainer Container { get; set; }

    /// <summary>
    /// Assemblies in this list when ConfigureServices runs are added as MVC application parts, so
    /// their controllers and views can be found.
    /// </summary>
    public static List<Assembly> ApplicationParts { get; } = new();

    public Startup(IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
    {
        _configuration = configuration;
        _webHostEnvironment = webHostEnvironment;
    }

    public IServiceProvider ConfigureServices(IServiceCollection services)
    {
        services.AddAppInsights(_configuration);
        services.AddFeatureManagement(_configuration.GetSection("FeatureManagement"));
        var mvcService = services.AddControllersWithViews()
            .AddNewtonsoftJson(options =>
            {
                // Null properties are left out of responses, and date-like strings stay strings
                // instead of being parsed into DateTime values.
                options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                options.SerializerSettings.DateParseHandling = DateParseHandling.None;
                // Assigning this array replaces any converters already in the list with these
                // three.
                options.SerializerSettings.Converters = new JsonConverter[]
                {
                    new EntityValuesConverter(),
                    new DateOnlyNewtonsoftJsonConverter(),
                    new TimeOnlyNewtonsoftJsonConverter()
                };
            })
            .AddMvcOptions(options =>
            {
                // Adding the vendor types to the Newtonsoft formatters lets bodies and Accept
                // headers that use them be read and answered as JSON.
                var inputFormatter = options.InputFormatters.OfType<NewtonsoftJsonInputFormatter>().First();
                inputFormatter.SupportedMediaTypes.Add(JsonV2MediaType);
                inputFormatter.SupportedMediaTypes.Add(JsonV3MediaType);
                var outputFormatter = options.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();
                outputFormatter.SupportedMediaTypes.Add(JsonV2MediaType);
                outputFormatter.SupportedMediaTypes.Add(JsonV3MediaType);
                // Filters added here run for every controller action.
                options.Filters.Add(new ActionProfilerFilter());
                options.Filters.Add(new ControllerAuthorizationFilter());
            });
        ApplicationParts.Each(assembly => mvcService.AddApplicationPart(assembly));
        services.Configure<RazorViewEngineOptions>(options =>
        {
            // With the defaults cleared, views are looked up only at /Views/{name}.cshtml.
            options.ViewLocationFormats.Clear();
            options.ViewLocationFormats.Add("/Views/{0}.cshtml");
        });
        services.AddResponseCompression(o =>
        {
            // Compression over HTTPS is off by default in ASP.NET Core. The vendor JSON types are
            // appended so those responses are compressed as well.
            o.EnableForHttps = true;
            o.MimeTypes = ResponseCompressionDefaults.MimeTypes
                .Append(JsonV2MediaType)
                .Append(JsonV3MediaType);
        });
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        _spaRootPath = Path.Combine(Paths.ApplicationDir, "ClientApp", "dist");
        services.AddSpaStaticFiles(configuration =>
        {
            configuration.RootPath = _spaRootPath;
            ApplicationLog.WriteInfo("SPA root path set: " + configuration.RootPath);
        });
        // Resolved from the existing container before the new registrations are added to it.
        var globalAppSettingsSnapshot = Container.Resolve<IGlobalAppSettingsSnapshot>();
        services.AddOnPremisesAuthentication(Container);
        services.AddServerMcp(globalAppSettingsSnapshot);
        // Removing every TimeProvider registration keeps Populate from copying one into the
        // container.
        services.RemoveAll<TimeProvider>();
        var containerBuilder = new ContainerBuilder();
        // The collected registrations go into a fresh builder and are applied to the existing
        // Container. The returned Autofac provider over that container then serves the whole app.
        containerBuilder.Populate(services);
        containerBuilder.UpdateContainer(Container);
        return new AutofacServiceProvider(Container);
    }

    public void Configure(IApplicationBuilder app,
        IWebHostEnvironment env,
        GlobalAppSettings globalAppSettings,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        IHttpContextAccessor httpContextAccessor)
    {
        app.ConfigureAppInsights();
        // Placed first, the logging middleware wraps every later stage.
        app.UseMiddleware<RequestLoggingMiddleware>();
        app.UseMiddleware<RequestExceptionLoggingMiddleware>();
        // Settings are read once here, so the proxy addresses and networks stay fixed for the life
        // of this pipeline.
        var globalAppSettingsSnapshot = globalAppSettings.GetSnapshot(null, false);
        app.UsePathBaseHandling(globalAppSettingsSnapshot);
        app.UseReverseProxy(
            globalAppSettingsSnapshot.Get<string[]>("web.reverseProxy.addresses"),
            globalAppSettingsSnapshot.Get<string[]>("web.reverseProxy.networks"));
        app.UseMiddleware<RequestProfilerMiddleware>();
        app.UseResponseCompression();
        app.UseMiddleware<ErrorStatusCodePageMiddleware>();
        app.UseMcpContentTypeHandling();
        // Until the startup services are started, every request that gets this far, static files
        // included, receives the starting page.
        app.UseMiddleware<ServerStartingMiddleware>();
        if (env.IsDevelopment())
        {
            // In development, the detailed error page is used only for requests that ApiHelper
            // does not treat as JavaScript requests.
            app.UseWhen(context => !ApiHelper.IsJavascriptRequest(context.Request),
                branch => branch.UseDeveloperExceptionPage());
        }
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = context =>
            {
                var headers = context.Context.Response.GetTypedHeaders();
                // Static files are marked as cacheable for 365 days.
                headers.CacheControl = new CacheControlHeaderValue { MaxAge = TimeSpan.FromDays(365) };
            }
        });
        // Outside development, the built SPA files are served from _spaRootPath. In development,
        // the SPA branch below proxies to a development server instead.
        if (!env.IsDevelopment())
            app.UseSpaStaticFiles();
        // Decompression sits before the token middleware and MVC, so compressed bodies are
        // inflated before a token request or model binding reads them.
        app.UseMiddleware<RequestDecompressionMiddleware>();
        app.UseWhen(context =>
            {
                // This runs on each request, so the effective authentication type is read again
                // every time. Only the CyveTor and MultiMethod types, combined with an API
                // request, take the token branch.
                var authenticationType = effectiveAuthenticationTypeReader.Value;
                var usesTokenAuthentication = authenticationType == "CyveTor" || authenticationType == "MultiMethod";
                return usesTokenAuthentication && ApiHelper.IsApiRequest(context.Request);
            },
            branch =>
            {
                // Token requests are handled at /api/token.
                branch.UseMiddleware<RopcgMiddleware>(Options.Create(new RopcgOptions { TokenPath = "/api/token" }));
                branch.UseMiddleware<RopcgResponseMiddleware>();
            });
        app.UseMultiMethodEndpointsGate(effectiveAuthenticationTypeReader);
        app.UseMiddleware<ApiHomeMiddleware>();
        // Authentication and authorization sit between routing and endpoints so that authorization
        // can see the matched endpoint's metadata.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseUiRequestsAuthentication();
        app.UseMiddleware<UserMiddleware>();
        app.UseMiddleware<RequestThrottlingMiddleware>();
        app.UseMiddleware<MinServerVersionCheckMiddleware>();
        app.UseMiddleware<ContentFormatSelectorMiddleware>();
        app.UseMiddleware<AddServerVersionMiddleware>();
        app.UseMiddleware<AddClientSettingsEtagMiddleware>();
        app.UseMiddleware<ActionExceptionHandlingMiddleware>();
        app.UseMiddleware<SetUserArchivedErrorMiddleware>();
        app.UseMiddleware<CacheControlMiddleware>();
        app.UseMiddleware<ClientContextMiddleware>();
        app.UseMiddleware<ResponseHeadersMiddleware>();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            endpoints.MapUiRequests();
            endpoints.MapMcpEndpoints();
            endpoints.MapMultiMethodEndpoints();
        });
        // Only requests that no endpoint matched reach this branch.
        app.Map("/plugins", pluginsApp => pluginsApp.UsePluginStaticFiles());
        // Remaining GET and HEAD requests fall through to the SPA; requests with other methods
        // continue past it.
        app.MapWhen(context => HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method),
            spaApp =>
            {
                spaApp.UseSpa(spa =>
                {
                    if (env.IsDevelopment())
                    {
                        spa.UseProxyToSpaDevelopmentServer("http://localhost:4200");
                        return;
                    }
                    spa.Options.ConfigureSpaFileServing(httpContextAccessor, _spaRootPath);
                });
            });
    }
}

/// <summary>
/// Shared state that ServerStartingMiddleware reads on each request. SetStarted moves it to
/// Started, and nothing here moves it back.
/// </summary>
public class StartupServicesStateAccessor
{
    public StartupServicesState State { get; private set; }

    public void SetStarted() => State = StartupServicesState.Started;
}
