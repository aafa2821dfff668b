using System;
using Serilog.Configuration;

namespace Beldanix.Utility
{
    /// <summary>
    /// This lets a Serilog configuration call Enrich.WithIpPbxContext() in a fluent chain.
    /// </summary>
    public static class WithIpPbxExtension
    {
        /// <summary>
        /// Enrich log events with a `IpPbxContext` property.
        /// </summary>
        /// <param name="enrichmentConfiguration">Logger enrichment configuration.</param>
        /// <returns>Configuration object allowing method chaining.</returns>
        /// <exception cref="ArgumentNullException">When <paramref name="enrichmentConfiguration"/> is <code>null</code></exception>
        public static Serilog.LoggerConfiguration WithIpPbxContext(
            this LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null) throw new ArgumentNullException(nameof(enrichmentConfiguration));
            // Serilog creates the enricher through its parameterless constructor and returns the
            // root configuration for chaining.
            return enrichmentConfiguration.With<IpPbxEnricher>();
        }
    }
}
