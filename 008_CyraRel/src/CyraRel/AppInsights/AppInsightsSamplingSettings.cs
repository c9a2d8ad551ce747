  /*
   * Holds the sampling percentage and the telemetry types, categories and minimum trace severity
   * that are excluded from sampling.
   */
  using Microsoft.ApplicationInsights.DataContracts;

  namespace Oblatix.CyveTor.Server.AppInsights;

  public class AppInsightsSamplingSettings
  {
    public double? Percentage { get; set; }

    public string[] ExcludedTypes { get; set; }

    public string[] ExcludedCategories { get; set; }

    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
  }
