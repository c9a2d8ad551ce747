  /*
   * Acts as a telemetry processor that sets the sampling percentage to 100 on samplable items that
   * are traces at or above a severity threshold, or whose CategoryName property starts with a
   * configured prefix. Every item, marked or not, is then passed to the next processor.
   */
  using System;
  using System.Linq;
  using Microsoft.ApplicationInsights.Channel;
  using Microsoft.ApplicationInsights.DataContracts;
  using Microsoft.ApplicationInsights.Extensibility;

  namespace Oblatix.CyveTor.Server.AppInsights;

  public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
  {
    private readonly ITelemetryProcessor _next;
    private readonly string[] _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
      _next = next ?? throw new ArgumentNullException(nameof(next));
      _excludedCategories = excludedCategories;
      _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
      // Only items that support sampling can be marked, and any item matching either rule is
      // marked.
      if (telemetry is ISupportSampling sampling && (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry)))
      {
        sampling.SamplingPercentage = 100;
      }

      _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
      // Only trace telemetry is checked, and only when a threshold is set; a trace at exactly the
      // threshold severity counts as excluded.
      return _excludedMinSeverityLevel.HasValue
             && telemetry is TraceTelemetry traceTelemetry
             && traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
      // A null or empty category list turns this rule off.
      if (_excludedCategories == null || !_excludedCategories.Any())
      {
        return false;
      }

      if (telemetry is ISupportProperties supportProperties
          && supportProperties.Properties.TryGetValue("CategoryName", out var categoryName)
          && !string.IsNullOrWhiteSpace(categoryName))
      {
        // Categories are matched as case-insensitive prefixes, so "Microsoft" matches
        // "Microsoft.AspNetCore.Hosting".
        return _excludedCategories.Any(category => categoryName.StartsWith(category, StringComparison.OrdinalIgnoreCase));
      }

      return false;
    }
  }
