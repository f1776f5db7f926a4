/*
 * Starts a sanitizer on a Serilog configuration. Rules are added to the returned
 * SanitizeConfiguration, and its Build registers them on this configuration.
 */
namespace Serilog.Sanitizer
{
    public static class SanitizerLoggerConfigurationExtensions
    {
        public static SanitizeConfiguration Sanitizer(this LoggerConfiguration configuration)
        {
            return new SanitizeConfiguration(configuration);
        }
    }
}
