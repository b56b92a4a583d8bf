/*
 * Turns on Application Insights sampling at startup from the configured
 * AppInsightsSamplingSettings. When the percentage is valid, it rebuilds the default sink's
 * telemetry processor chain. An optional ExtendedSamplingTelemetryProcessor goes in first, then
 * the sampling processor with its excluded types, and the chain is built. The applied settings are
 * then logged as JSON.
 */
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var aiSamplingSettings = app.ApplicationServices
            .GetService<IOptions<AppInsightsSamplingSettings>>().Value;
        
        // A null Percentage makes both comparisons false, so the chain is left untouched and
        // nothing is logged. Values such as -1 or 150 are skipped the same way.
        if (aiSamplingSettings.Percentage >= 0 && aiSamplingSettings.Percentage <= 100)
        {
            var telemetryConfiguration = app.ApplicationServices.GetService<TelemetryConfiguration>();
            var chainBuilder = telemetryConfiguration.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
            // The extra processor is added only when at least one exclusion is set. Adding it
            // before UseSampling makes it run first, so it can mark items before the sampler sees
            // them.
            if (aiSamplingSettings.ExcludedCategories != null || aiSamplingSettings.ExcludedMinSeverityLevel != null)
            {
                chainBuilder = chainBuilder.Use(next => new ExtendedSamplingTelemetryProcessor(next,
                    aiSamplingSettings.ExcludedCategories, aiSamplingSettings.ExcludedMinSeverityLevel));
            }
            // Sampling expects one comma-separated string, so ["Request","Dependency"] becomes
            // "Request,Dependency".
            var excludedTypes = aiSamplingSettings.ExcludedTypes == null
                ? null
                : string.Join(",", aiSamplingSettings.ExcludedTypes);
            // Build is needed for the new chain to take effect on the sink.
            chainBuilder
                .UseSampling(aiSamplingSettings.Percentage.Value, excludedTypes: excludedTypes)
                .Build();
            app.ApplicationServices
                .GetService<ILoggerFactory>()
                // Not preferred to use this here, but we need some logger of known type, so we use the extension class 
                // that's located in Microsoft.Extensions.Logging..... indirectly
                .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName)
                .LogInformation($"Sampling enabled: {aiSamplingSettings.ToJson()}");
        }

        return app;
    }
}
