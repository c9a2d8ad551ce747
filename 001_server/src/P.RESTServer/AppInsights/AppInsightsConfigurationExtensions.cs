/*
 * Sets up Application Insights sampling from AppInsightsSamplingSettings, but only when Percentage
 * is between 0 and 100 inclusive. A null Percentage fails both comparisons, so the telemetry chain
 * is then left as it is. When sampling is enabled, an ExtendedSamplingTelemetryProcessor is added
 * first if exclusions are configured, then the sampling processor, and the resulting settings are
 * logged.
 */
using Oblatix.CyveTor.Shared;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.AppInsights
{
    public static class AppInsightsConfigurationExtensions
    {
        public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
        {
            var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

            if (settings.Percentage >= 0 && settings.Percentage <= 100)
            {
                var builder = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;

                if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
                {
                    // Placed in the chain ahead of the sampling processor, so chosen items are
                    // marked before sampling sees them.
                    builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
                }

                // Types are joined with semicolons, e.g. ["Request", "Dependency"] becomes
                // "Request;Dependency"; null passes no exclusions.
                var excludedTypes = settings.ExcludedTypes == null ? null : string.Join(";", settings.ExcludedTypes);

                builder.UseSampling(settings.Percentage.Value, excludedTypes: excludedTypes);
                // Build installs the configured processors on the default telemetry sink.
                builder.Build();

                var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);

                logger.LogInformation("Sampling enabled: " + settings.ToJson());
            }

            return app;
        }
    }
}
