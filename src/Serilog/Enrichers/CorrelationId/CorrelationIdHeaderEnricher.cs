/*
 * Sets the CorrelationId property of events logged during a request: the value of the request's
 * header when it has one, else a new Guid, kept in the request's items so that every event of that
 * request carries the same id. The request is read through an HttpContextAccessor; outside a
 * request nothing is added.
 */
using System;
using Microsoft.AspNetCore.Http;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Enrichers
{
    public class CorrelationIdHeaderEnricher : ILogEventEnricher
    {
        const string PropertyName = "CorrelationId";
        readonly string _headerKey;
        readonly string _itemKey;
        readonly IHttpContextAccessor _contextAccessor = new HttpContextAccessor();

        public CorrelationIdHeaderEnricher(string headerKey)
        {
            _headerKey = headerKey;
            _itemKey = PropertyName + ":" + headerKey;
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            var context = _contextAccessor.HttpContext;
            if (context == null)
                return;

            if (!(context.Items[_itemKey] is string id))
            {
                id = _headerKey != null && context.Request.Headers.TryGetValue(_headerKey, out var values) && values.Count > 0
                    ? values.ToString()
                    : Guid.NewGuid().ToString();
                context.Items[_itemKey] = id;
            }

            logEvent.AddOrUpdateProperty(new LogEventProperty(PropertyName, new ScalarValue(id)));
        }
    }
}
