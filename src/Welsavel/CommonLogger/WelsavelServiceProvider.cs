/*
 * An IServiceProvider over an optional Type-to-object resolver, for loggers built outside a host's
 * service container. Without a resolver, as in Empty, it resolves nothing.
 */
using System;

namespace Welsavel.CommonLogger
{
    public class WelsavelServiceProvider : IServiceProvider
    {
        public static readonly WelsavelServiceProvider Empty = new WelsavelServiceProvider(null);

        readonly Func<Type, object> _resolver;

        public WelsavelServiceProvider(Func<Type, object> resolver)
        {
            _resolver = resolver;
        }

        public object GetService(Type serviceType)
        {
            return _resolver?.Invoke(serviceType);
        }
    }
}
