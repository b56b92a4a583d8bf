/*
 * Marks telemetry items that must survive sampling by setting their SamplingPercentage to 100.
 * This applies to trace items at or above a minimum severity, or items whose CategoryName property
 * starts with an excluded prefix. Only items implementing ISupportSampling are changed. Every
 * item, marked or not, is then passed to the next processor, so this step never drops anything.
 */
using System;
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights;

public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[] _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
        // A null next processor throws here, so the chain can never end at this processor.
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

        _next.Process(telemetry);
    }

    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel.HasValue)
        {
            // Only trace items are checked. With a minimum of Warning, an Error trace matches,
            // while an Information trace or a request item does not.
            if (telemetry is TraceTelemetry traceTelemetry
                && traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel)
            {
                return true;
            }
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        // Returns false for null or empty exclusions and for a missing or blank CategoryName. The
        // prefix test ignores case, so "Microsoft" matches "microsoft.AspNetCore.Hosting".
        if (_excludedCategories?.Any() == true
            && telemetry is ISupportProperties supportProperties
            && supportProperties.Properties.TryGetValue("CategoryName", out string categoryName)
            && !string.IsNullOrWhiteSpace(categoryName))
        {
            // Match by prefix, as category names can carry suffixes.
            return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
        }
        return false;
    }
}
