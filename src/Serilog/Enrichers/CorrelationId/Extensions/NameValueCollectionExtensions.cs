/*
 * Wraps NameValueCollection.GetValues in the TryGetValue pattern. It returns false, with values
 * null, when the key is absent.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Serilog.Enrichers.CorrelationId.Extensions
{
    internal static class NameValueCollectionExtensions
    {
        public static bool TryGetValue(
            this NameValueCollection collection,
            string key,
            out IEnumerable<string> values)
        {
            values = collection.GetValues(key);
            return values != null;
        }
    }
}
