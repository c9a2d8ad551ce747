  /*
   * Adds sampling to the Application Insights telemetry pipeline when a sampling percentage
   * between 0 and 100 is configured. When categories or a minimum severity are set, it puts
   * ExtendedSamplingTelemetryProcessor ahead of the sampling processor, and it logs the settings
   * that were applied.
   */
  using Oblatix.CyveTor.Shared;
  using Microsoft.ApplicationInsights.Extensibility;
  using Microsoft.AspNetCore.Builder;
  using Microsoft.Extensions.DependencyInjection;
  using Microsoft.Extensions.Logging;
  using Microsoft.Extensions.Options;
  using Newtonsoft.Json;

  namespace Oblatix.CyveTor.Server.AppInsights;

  public static class AppInsightsConfigurationExtensions
  {
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
      var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;
      // A null or out-of-range percentage skips the whole setup, and the app is returned
      // unchanged.
      if (settings.Percentage is >= 0 and <= 100)
      {
        var builder = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;
        if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel.HasValue)
        {
          // Added before UseSampling, so matching items are marked at 100 percent before they
          // reach the sampling processor.
          builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
        }

        // Excluded types are joined with semicolons, the list format that UseSampling takes.
        var excludedTypes = settings.ExcludedTypes == null ? null : string.Join(";", settings.ExcludedTypes);
        builder.UseSampling(settings.Percentage.Value, excludedTypes, null);
        // Build must follow every Use call, or the processors added above are not part of the
        // active chain.
        builder.Build();

        var logger = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);
        logger.LogInformation("Sampling enabled: " + settings.ToJson(Formatting.None, null));
      }

      return app;
    }
  }
