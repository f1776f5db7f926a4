/*
 * Registers an ExpressionEnrich on a Serilog configuration under the given property key, with one
 * overload for each kind of service source. Both overloads reject a null configuration and return
 * the parent configuration for chaining.
 */
using System;
using Serilog.Configuration;

namespace Serilog
{
    public static class WelsavelSerilogEnricherExtensions
    {
        public static LoggerConfiguration WithExpression(this LoggerEnrichmentConfiguration enrichmentConfiguration, string key, Func<Func<Type,object>, string> value, Func<Type, object> provider)
        {
            if (enrichmentConfiguration == null) 
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            return enrichmentConfiguration.With(new ExpressionEnrich(key,value,provider));
        }

        /// <summary>
        /// The provider is captured once, at configuration time, and the function is called with it
        /// for every logged event.
        /// </summary>
        public static LoggerConfiguration WithExpression(this LoggerEnrichmentConfiguration enrichmentConfiguration,string key, Func<IServiceProvider, string> value,IServiceProvider provider)
        {
            if (enrichmentConfiguration == null) 
                throw new ArgumentNullException(nameof(enrichmentConfiguration));
            return enrichmentConfiguration.With(new ExpressionEnrich(key,value,provider));
        }
        
        
    }
}
