/*
 * Adds one computed string property to each log event by running a caller-supplied function. The
 * function receives either an IServiceProvider or a Type-to-object resolver. Each constructor
 * fills only its own function and source, and Enrich picks between the two pairs on every event.
 */
using System;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
    public class ExpressionEnrich : ILogEventEnricher
    {
        readonly string _propertyName;
        readonly Func<IServiceProvider, string> _funcWithServiceProvider;
        readonly IServiceProvider _provider;
        readonly Func<Func<Type, object>, string> _funcWithServiceResolver;
        readonly Func<Type, object> _resolver;
        
        public ExpressionEnrich(string propertyName, Func<IServiceProvider, string> func,IServiceProvider provider)
        {
            _propertyName = propertyName;
            _funcWithServiceProvider = func;
            _provider = provider;
        }
        
        public ExpressionEnrich(string propertyName, Func<Func<Type, object>, string> func,Func<Type, object> provider)
        {
            _propertyName = propertyName;
            _funcWithServiceResolver = func;
            _resolver = provider;
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            object value;
            // A null _provider selects the resolver pair, which is always the case after the
            // second constructor.
            if (_provider == null)
            {
                value= _funcWithServiceResolver.Invoke(_resolver);                
            }
            else
            {
                value= _funcWithServiceProvider.Invoke(_provider);
            }            
            
            // The function runs again for each event, so the value reflects the moment of logging.
            // A null result is still wrapped as a scalar.
            var property = new LogEventProperty(_propertyName, new ScalarValue(value));
            
            // AddOrUpdateProperty replaces any property of the same name that was set earlier, for
            // example by another enricher.
            logEvent.AddOrUpdateProperty(property);
        }
    }
}
