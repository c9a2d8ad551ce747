using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.AppInsights;

/// <summary>
/// Adds Application Insights telemetry, configured by the <c>ApplicationInsights</c> section (settings
/// <c>ApplicationInsights.ConnectionString</c>, <c>ApplicationInsights.Sampling.*</c>). Without a connection string
/// telemetry is collected but never sent.
/// </summary>
public static class AppInsightsServiceCollectionExtensions
{
    public static IServiceCollection AddAppInsights(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("ApplicationInsights");
        var samplingSection = section.GetSection("Sampling");
        services.Configure<AppInsightsSamplingSettings>(samplingSection);
        services.AddApplicationInsightsTelemetry(new ApplicationInsightsServiceOptions
        {
            ConnectionString = section["ConnectionString"],
            // Fixed-rate sampling set in ConfigureAppInsights replaces the adaptive one.
            EnableAdaptiveSampling = samplingSection.Get<AppInsightsSamplingSettings>()?.Percentage == null
        });
        return services;
    }
}
