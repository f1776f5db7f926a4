/*
 * Registers the correlation id enrichers on a Serilog enrichment configuration: one tags events
 * with a new Guid, the other takes the id from a request header. Both reject a null configuration
 * and return the parent LoggerConfiguration, so further setup can be chained after them.
 */
using System;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Enrichers;

namespace Serilog
{
    /// <summary>
    /// Extensions for configuring CorrelationId loggers.
    /// </summary>
    public static class CorrelationIdLoggerConfigurationExtensions
    {
        /// <summary>
        /// Correlate events with <see cref="Guid"/>.
        /// </summary>
        /// <param name="enrichmentConfiguration">Logger enrichment configuration.</param>
        /// <returns>Configuration object allowing method chaining.</returns>
        /// <exception cref="ArgumentNullException">When <paramref name="enrichmentConfiguration"/> is <code>null</code>.</exception>
        public static LoggerConfiguration WithCorrelationId(this LoggerEnrichmentConfiguration enrichmentConfiguration)
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            // With<T>() creates the enricher through its parameterless constructor, so this
            // variant takes no settings of its own.
            return enrichmentConfiguration.With<CorrelationIdEnricher>();
        }

        /// <summary>
        /// Correlate events with <see cref="Guid"/> or by value set in request header.
        /// </summary>
        /// <param name="enrichmentConfiguration">Logger enrichment configuration.</param>
        /// <param name="headerKey">Header key to look for existing correlation id. Defaults to <c>x-correlation-id</c>. </param>
        /// <returns>Configuration object allowing method chaining.</returns>
        /// <exception cref="ArgumentNullException">When <paramref name="enrichmentConfiguration"/> is <code>null</code>.</exception>
        public static LoggerConfiguration WithCorrelationIdHeader(this LoggerEnrichmentConfiguration enrichmentConfiguration, string headerKey = "x-correlation-id")
        {
            if (enrichmentConfiguration == null)
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            // A single enricher instance, built with the header key, is shared by every event
            // logged through this configuration.
            return enrichmentConfiguration.With(new CorrelationIdHeaderEnricher(headerKey));
        }
    }
}
