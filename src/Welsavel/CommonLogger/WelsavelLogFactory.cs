/*
 * Builds a standalone logger outside any host. It applies the base configuration, passes the
 * caller's options a provider made from the optional resolver, and then calls Build. The resulting
 * logger is installed as the static Log.Logger and also returned.
 */
using Serilog.Core;
using System;
using Serilog;

namespace Welsavel.CommonLogger
{
    public static class WelsavelLogFactory
    {
        public static ILogger CreateLogger(Action<WelsavelLoggerOptions> options,Func<Type, object> serviceResolver = null)
        {
            LoggerConfiguration config= SerilogConfigration.Build(null);

            var welsavelOptions = new WelsavelLoggerOptions(config, new WelsavelServiceProvider(serviceResolver));
            options(welsavelOptions);
            welsavelOptions.Build();

            Logger logger=config.CreateLogger();
            Log.Logger = logger;

            return logger;
        }
    }
}
