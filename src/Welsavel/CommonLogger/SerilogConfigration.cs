/*
 * The base configuration that every logger of this library starts from. It enriches events with
 * the properties behind the default template's tokens: the entry assembly's name, the environment
 * name, the machine name, the client's IP address and the request's correlation id.
 */
using System.Reflection;
using Serilog;

namespace Welsavel.CommonLogger
{
    public static class SerilogConfigration
    {
        public static LoggerConfiguration Build(LoggerConfiguration configuration)
        {
            return (configuration ?? new LoggerConfiguration())
                .Enrich.WithProperty("AssemblyName", Assembly.GetEntryAssembly()?.GetName().Name)
                .Enrich.WithEnvironmentName()
                .Enrich.WithMachineName()
                .Enrich.WithClientIp()
                .Enrich.WithCorrelationIdHeader();
        }
    }
}
