/*
 * The WelsavelLogger configuration section that ReadFromConfig binds: one part per sink, each with
 * an optional filter expression and minimum level, and the settings for the whole logger.
 */
using System.Collections.Generic;
using Serilog.Events;

namespace Welsavel.CommonLogger.Configuration
{
    /// <summary>
    /// Plain get-set properties with no checks: a sink whose part is absent stays null, and every
    /// sink part inherits Expression and MinimumLevel from SinkLogConfiguration, so those two
    /// settings read the same way under File, Elk, Console and the rest.
    /// </summary>
    public class LogConfiguration
    {
        public FileLogConfiguration File { get; set; }
        public ElkLogConfiguration Elk { get; set; }
        public HttpLogConfiguration Http { get; set; }
        public MongoDbLogConfiguration MongoDb { get; set; }
        public GrafanaLogConfiguration Grafana { get; set; }
        public MsSqlLogConfiguration MsSql { get; set; }
        /// <summary>
        /// Uses the base class itself, so the console part carries only the shared filter
        /// expression and level.
        /// </summary>
        public SinkLogConfiguration Console { get; set; }
        /// <summary>
        /// Nullable like every level here, so one left out of the section stays null instead of
        /// turning into Verbose, the enum's zero value.
        /// </summary>
        public LogEventLevel? MinimumLevel { get; set; }
        /// <summary>
        /// Keys are the child names under With; the test's WelsavelLogger:With:Service key lands
        /// here as "Service".
        /// </summary>
        public Dictionary<string, string> With { get; set; }
        public OverrideLogConfiguration Override { get; set; }
        public Dictionary<string, string> Exclude { get; set; }
        public SanitizeLogConfiguration Sanitize { get; set; }
        public string SelfLog { get; set; }
    }

    public class SinkLogConfiguration
    {
        public string Expression { get; set; }
        public LogEventLevel? MinimumLevel { get; set; }
    }

    public class FileLogConfiguration : SinkLogConfiguration
    {
        public string Path { get; set; }
    }

    public class ElkLogConfiguration : SinkLogConfiguration
    {
        public string Url { get; set; }
        public string Index { get; set; }
    }

    public class HttpLogConfiguration : SinkLogConfiguration
    {
        public string Url { get; set; }
        public Dictionary<string, string> Headers { get; set; }
    }

    public class MongoDbLogConfiguration : SinkLogConfiguration
    {
        public string DatabaseUrl { get; set; }
        public string Collection { get; set; }
    }

    public class GrafanaLogConfiguration : SinkLogConfiguration
    {
        public string Url { get; set; }
    }

    public class MsSqlLogConfiguration : SinkLogConfiguration
    {
        public string ConnectionString { get; set; }
        public string Table { get; set; }
    }

    public class OverrideLogConfiguration
    {
        public LogEventLevel? Microsoft { get; set; }
        public LogEventLevel? System { get; set; }
    }

    public class SanitizeLogConfiguration
    {
        public string Sanitize { get; set; }
        public string ReplaceString { get; set; }
        public bool IgnoreCase { get; set; }
        public bool OnlyPrimitive { get; set; }
        public string Ignore { get; set; }
        /// <summary>
        /// The one default that is not null or false: a Sanitize part that leaves SetDefaults out
        /// keeps it true, since binding only sets the keys the section has.
        /// </summary>
        public bool SetDefaults { get; set; } = true;
    }
}
