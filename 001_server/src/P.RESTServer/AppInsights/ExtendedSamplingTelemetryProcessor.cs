/*
 * Telemetry processor that sets SamplingPercentage to 100 on chosen items and forwards every item
 * to the next processor. An item is chosen only if it supports sampling and either it is a trace
 * at or above the configured severity, or its "CategoryName" property starts with one of the
 * configured category prefixes, ignoring case.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Linq;

namespace Oblatix.CyveTor.Server.AppInsights
{
    public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;
        private readonly string[] _excludedCategories;
        private readonly SeverityLevel? _excludedMinSeverityLevel;

        public ExtendedSamplingTelemetryProcessor(
            ITelemetryProcessor next,
            string[] excludedCategories,
            SeverityLevel? excludedMinSeverityLevel)
        {
            // A next processor is required; the category list and severity may be null, which
            // disables that test.
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _excludedCategories = excludedCategories;
            _excludedMinSeverityLevel = excludedMinSeverityLevel;
        }

        public void Process(ITelemetry telemetry)
        {
            if (telemetry is ISupportSampling supportSampling)
            {
                if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
                {
                    supportSampling.SamplingPercentage = 100;
                }
            }

            // Items are never dropped here; marked or not, each one goes to the next processor.
            _next.Process(telemetry);
        }

        private bool IsExcludedSeverityLevel(ITelemetry telemetry)
        {
            if (_excludedMinSeverityLevel.HasValue)
            {
                if (telemetry is TraceTelemetry traceTelemetry)
                {
                    var severityLevel = traceTelemetry.SeverityLevel;
                    var excludedMinSeverityLevel = _excludedMinSeverityLevel;

                    // With a threshold of Warning, an Error trace matches and an Information trace
                    // does not; a trace without a severity compares as false.
                    return severityLevel >= excludedMinSeverityLevel;
                }
            }

            return false;
        }

        private bool IsExcludedCategory(ITelemetry telemetry)
        {
            // A null or empty category list disables this test.
            if (_excludedCategories?.Any() == true)
            {
                if (
                    telemetry is ISupportProperties properties &&
                    properties.Properties.TryGetValue("CategoryName", out var categoryName) &&
                    !string.IsNullOrWhiteSpace(categoryName))
                {
                    // Matching is by prefix, so a category "Microsoft" also matches
                    // "Microsoft.AspNetCore.Hosting".
                    return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
                }
            }

            return false;
        }
    }
}
