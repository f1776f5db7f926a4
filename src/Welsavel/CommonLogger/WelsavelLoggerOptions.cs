/*
 * Collects a Serilog setup as a list of deferred actions and applies them all at once to one
 * LoggerConfiguration. Each fluent method appends an action and returns the same instance, so
 * calls can be chained. The With methods also insert tokens into a shared output-template token
 * list. Build joins that token list into one template string and then runs every action in the
 * order it was added, passing the template to each one. ReadFromConfig binds a configuration
 * section and calls the same fluent methods, so code-based and config-based setup share one path.
 */
using Welsavel.CommonLogger.Configuration;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Elasticsearch;
using Serilog.Sanitizer;
using Serilog.Sinks.Elasticsearch;
using Serilog.Sinks.Grafana.Loki;
using Serilog.Sinks.MSSqlServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Welsavel.CommonLogger
{
    /// <summary>
    /// Builder for the logger setup. Nothing touches the LoggerConfiguration until Build runs, so
    /// the order of the fluent calls only matters for the order in which the actions apply.
    /// </summary>
    public class WelsavelLoggerOptions
    {
        /// <summary>
        /// Pending setup steps. Each receives the target configuration and the final output
        /// template, and runs once per Build call, in the order it was added.
        /// </summary>
        internal readonly List<Action<LoggerConfiguration, string>> _builder = new List<Action<LoggerConfiguration, string>>();
        internal readonly LoggerConfiguration _configuration;
        /// <summary>
        /// Default output-template tokens, joined with single spaces at Build. Index 0 is the
        /// timestamp/level prefix. The With methods insert at index 1, so their properties appear
        /// right after that prefix.
        /// </summary>
        internal readonly List<string> _outputTemplateTokens = new List<string>() { "[{Timestamp:HH:mm:ss} {Level:u3}]", "{AssemblyName}", "{EnvironmentName}", "{MachineName}", "{ClientIp}", "{CorrelationId}", "{Message:lj}{NewLine}{Exception}" };
        /// <summary>
        /// Resolves IConfiguration when ReadFromConfig gets none, and is passed to expression-based
        /// enrichers.
        /// </summary>
        internal readonly IServiceProvider _serviceProvider;
        public WelsavelLoggerOptions(LoggerConfiguration configuration, IServiceProvider serviceProvider)
        {
            _configuration = configuration;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Turns the collected setup into real configuration. The template is computed here, not
        /// when sinks are added, so a With call made after AddFileLogger still shows up in the file
        /// template.
        /// </summary>
        internal WelsavelLoggerOptions Build()
        {
            // With the default tokens, this yields "[{Timestamp:HH:mm:ss} {Level:u3}]
            // {AssemblyName} {EnvironmentName} {MachineName} {ClientIp} {CorrelationId}
            // {Message:lj}{NewLine}{Exception}".
            string template = string.Join(" ", _outputTemplateTokens);
            foreach (Action<LoggerConfiguration, string> action in _builder)
            {
                action(_configuration, template);
            }

            return this;
        }

        /// <summary>
        /// Adds a rolling file sink inside its own sub-logger. cutomizeTemplate replaces the shared
        /// template for this sink only, and filter and minimumLevel apply only to this sink.
        /// </summary>
        public WelsavelLoggerOptions AddFileLogger(string path, bool isAsync = true, string cutomizeTemplate = null, Action<LoggerFilterConfiguration> filter = null, LogEventLevel? minimumLevel = null)
        {
            // Validated at call time, so a blank path fails here rather than later during Build.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new Exception("path parameter shuld be valid file path");
            }

            _builder.Add((conf, template) =>
            {
                // WriteTo.Logger creates a child pipeline. Its filter and minimum level narrow
                // only this sink, but events must still pass the root level first.
                conf.WriteTo.Logger(logger =>
                {
                    // A null filter leaves the child pipeline unfiltered.
                    filter?.Invoke(logger.Filter);
                    if (minimumLevel.HasValue)
                    {
                        logger.MinimumLevel.Is(minimumLevel.Value);

                    }
                    // 1024 * 1024 * 10 caps each file at 10,485,760 bytes. Files roll daily, and
                    // up to 31 are kept. shared: true lets several processes write to the same
                    // file. ParseEnvironmentVariable runs on the path each time Build runs. The
                    // second branch writes on the calling thread instead of through the async
                    // wrapper.
                    if (isAsync)
                        logger.WriteTo.Async(opt => opt.File(path: path.ParseEnvironmentVariable(), outputTemplate: cutomizeTemplate ?? template, fileSizeLimitBytes: 1024 * 1024 * 10, rollingInterval: RollingInterval.Day, shared: true, retainedFileCountLimit: 31));


                    else if (!isAsync)
                        logger.WriteTo.File(path: path.ParseEnvironmentVariable(), outputTemplate: cutomizeTemplate ?? template, fileSizeLimitBytes: 1024 * 1024 * 10, rollingInterval: RollingInterval.Day, shared: true, retainedFileCountLimit: 31);
                });
            });

            return this;
        }
        /// <summary>
        /// Adds a Grafana Loki sink that renders each event as plain text, using either the shared
        /// template or cutomizeTemplate, and sends the given login and password as credentials.
        /// </summary>
        public WelsavelLoggerOptions AddGrafanaLoki(string uri, string username, string password, bool isAsync = true, string cutomizeTemplate = null, Action<LoggerFilterConfiguration> filter = null, LogEventLevel? minimumLevel = null)
        {
            _builder.Add((conf, template) =>
            {
                conf.WriteTo.Logger(logger =>
                {
                    filter?.Invoke(logger.Filter);
                    if (minimumLevel.HasValue)
                    {
                        logger.MinimumLevel.Is(minimumLevel.Value);

                    }

                    // The positional 10000 and false are the async wrapper's buffer size and its
                    // no-blocking flag. When the buffer is full, new events are dropped instead of
                    // stalling the caller.
                    if (isAsync)
                        logger.WriteTo.Async(opt => opt.GrafanaLoki(
                            uri,
                            credentials: new LokiCredentials
                            {
                                Login = username,
                                Password = password
                            }, textFormatter: new Serilog.Formatting.Display.MessageTemplateTextFormatter(cutomizeTemplate ?? template)), 10000, false);

                    else if (!isAsync)
                        logger.WriteTo.GrafanaLoki(
                            uri,
                            credentials: new LokiCredentials
                            {
                                Login = username,
                                Password = password
                            }, textFormatter: new Serilog.Formatting.Display.MessageTemplateTextFormatter(cutomizeTemplate ?? template));
                });
            });

            return this;
        }
        /// <summary>
        /// Adds a MongoDB sink that writes to collectionName, which defaults to "log". This sink
        /// ignores the output template.
        /// </summary>
        public WelsavelLoggerOptions AddMongoDb(string databaseUri, string collectionName = "log", bool isAsync = true, Action<LoggerFilterConfiguration> filter = null, LogEventLevel? minimumLevel = null)
        {
            _builder.Add((conf, template) =>
            {
                conf.WriteTo.Logger(logger =>
                {
                    filter?.Invoke(logger.Filter);
                    if (minimumLevel.HasValue)
                    {
                        logger.MinimumLevel.Is(minimumLevel.Value);

                    }
                    // The sync and async branches pass the same arguments. They differ only in
                    // whether events go through the background queue.
                    if (isAsync)
                        logger.WriteTo.Async(opt => opt.MongoDB(databaseUri, collectionName));
                    else if (!isAsync)
                        logger.WriteTo.MongoDB(databaseUri, collectionName);
                });
            });

            return this;
        }
        /// <summary>
        /// Adds an Elasticsearch sink that writes JSON with exceptions rendered as objects, into
        /// one index per day.
        /// </summary>
        public WelsavelLoggerOptions AddElasticSearch(string uri, string index, string version = "ESv6", bool isAsync = true, Action<LoggerFilterConfiguration> filter = null, LogEventLevel? minimumLevel = null)
        {
            _builder.Add((conf, template) =>
            {
                conf.WriteTo.Logger(logger =>
                {
                    filter?.Invoke(logger.Filter);
                    if (minimumLevel.HasValue)
                    {
                        logger.MinimumLevel.Is(minimumLevel.Value);

                    }
                    // version must exactly match an AutoRegisterTemplateVersion member name,
                    // because Enum.TryParse is case-sensitive here. Anything else falls back to
                    // ESv6, so "esv7" becomes ESv6. IndexFormat turns index "app" into names of
                    // the form "app-yyyy.MM.dd". IndexAnyway keeps writing events even if template
                    // registration fails. new Uri throws during Build if uri is not absolute.
                    if (isAsync)
                        logger.WriteTo.Async(opt => opt.Elasticsearch(new ElasticsearchSinkOptions(new Uri(uri))
                        {
                            DetectElasticsearchVersion = true,
                            RegisterTemplateFailure = Serilog.Sinks.Elasticsearch.RegisterTemplateRecovery.IndexAnyway,
                            CustomFormatter = new ExceptionAsObjectJsonFormatter(renderMessage: true),
                            AutoRegisterTemplate = true,
                            AutoRegisterTemplateVersion = Enum.TryParse<Serilog.Sinks.Elasticsearch.AutoRegisterTemplateVersion>(version, out Serilog.Sinks.Elasticsearch.AutoRegisterTemplateVersion v) ? v : Serilog.Sinks.Elasticsearch.AutoRegisterTemplateVersion.ESv6,
                            IndexFormat = $"{index}-{{0:yyyy.MM.dd}}"
                        }));
                    else if (!isAsync)
                    {
                        // The same options as the async branch, without the background queue.
                        logger.WriteTo.Elasticsearch(new ElasticsearchSinkOptions(new Uri(uri))
                        {
                            DetectElasticsearchVersion = true,
                            RegisterTemplateFailure = Serilog.Sinks.Elasticsearch.RegisterTemplateRecovery.IndexAnyway,
                            CustomFormatter = new ExceptionAsObjectJsonFormatter(renderMessage: true),
                            AutoRegisterTemplate = true,
                            AutoRegisterTemplateVersion = Enum.TryParse<Serilog.Sinks.Elasticsearch.AutoRegisterTemplateVersion>(version, out Serilog.Sinks.Elasticsearch.AutoRegisterTemplateVersion v) ? v : Serilog.Sinks.Elasticsearch.AutoRegisterTemplateVersion.ESv6,
                            IndexFormat = $"{index}-{{0:yyyy.MM.dd}}"
                        });
                    }

                });
            });

            return this;
        }
        /// <summary>
        /// Adds an HTTP sink that posts batches of up to 1000 events. When headers has entries, it
        /// uses HttpClientWithApiKey built from those headers.
        /// </summary>
        public WelsavelLoggerOptions AddHttp(string uri, Dictionary<string, string> headers = null, bool isAsync = true, Action<LoggerFilterConfiguration> filter = null, LogEventLevel? minimumLevel = null)
        {
            _builder.Add((conf, template) =>
            {
                conf.WriteTo.Logger(logger =>
                {
                    filter?.Invoke(logger.Filter);
                    if (minimumLevel.HasValue)
                    {
                        logger.MinimumLevel.Is(minimumLevel.Value);

                    }
                    if (isAsync)
                    {
                        logger.WriteTo.Async(opt =>
                        {
                            // A null or empty header map falls back to the sink's default HTTP
                            // client. The return ends this configure callback early.
                            if (headers == null || headers.Count == 0)
                            {
                                opt.Http(uri, queueLimitBytes: null, logEventsInBatchLimit: 1000);
                                return;
                            }
                            opt.Http(uri, queueLimitBytes: null, logEventsInBatchLimit: 1000, httpClient: new HttpClientWithApiKey(headers));
                        });
                    }

                    else if (!isAsync)
                    {
                        // The same header check as the async branch, applied directly to the
                        // sub-logger.
                        if (headers == null || headers.Count == 0)
                        {
                            logger.WriteTo.Http(uri, queueLimitBytes: null, logEventsInBatchLimit: 1000);
                            return;
                        }
                        logger.WriteTo.Http(uri, queueLimitBytes: null, logEventsInBatchLimit: 1000, httpClient: new HttpClientWithApiKey(headers));
                    }

                });
            });

            return this;
        }
        /// <summary>
        /// Adds a SQL Server sink that creates the target table if it is missing.
        /// </summary>
        public WelsavelLoggerOptions AddMsSql(string connectionString, string table, bool isAsync = true, Action<LoggerFilterConfiguration> filter = null, LogEventLevel? minimumLevel = null)
        {
            _builder.Add((conf, template) =>
            {
                conf.WriteTo.Logger(logger =>
                {
                    filter?.Invoke(logger.Filter);
                    if (minimumLevel.HasValue)
                    {
                        logger.MinimumLevel.Is(minimumLevel.Value);

                    }
                    var columnOptions = new ColumnOptions();

                    // Stores the Properties column as XML instead of the default column type.
                    columnOptions.Properties.DataType = System.Data.SqlDbType.Xml;
                    if (isAsync)
                        logger.WriteTo.Async(opt => opt.MSSqlServer(connectionString, new MSSqlServerSinkOptions
                        {
                            AutoCreateSqlTable = true,
                            TableName = table
                        }, columnOptions: columnOptions));

                    else if (!isAsync)
                        logger.WriteTo.MSSqlServer(connectionString, new MSSqlServerSinkOptions
                        {
                            AutoCreateSqlTable = true,
                            TableName = table
                        }, columnOptions: columnOptions);
                });
            });

            return this;
        }
        /// <summary>
        /// Adds a console sink that always goes through the async wrapper and always uses the
        /// shared template. Unlike the other text sinks, it offers no per-sink template.
        /// </summary>
        public WelsavelLoggerOptions AddConsole(Action<LoggerFilterConfiguration> filter = null, LogEventLevel? minimumLevel = null)
        {
            _builder.Add((conf, template) =>
            {
                conf.WriteTo.Logger(logger =>
                {
                    filter?.Invoke(logger.Filter);
                    if (minimumLevel.HasValue)
                    {
                        logger.MinimumLevel.Is(minimumLevel.Value);

                    }

                    logger.WriteTo.Async(opt => opt.Console(outputTemplate: template));
                });

            });

            return this;
        }
        /// <summary>
        /// Sends Serilog's internal diagnostics to a file. The path is checked now, but the file is
        /// opened only when Build runs.
        /// </summary>
        public WelsavelLoggerOptions SelfLog(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new Exception("filePath parameter shuld be valid file path");
            }

            _builder.Add((conf, template) =>
            {
                // Opens in append mode with a 1024-byte buffer and async I/O enabled.
                // FileShare.Read lets other processes read the file but not write to it while it
                // is open.
                Serilog.Debugging.SelfLog.Enable(new StreamWriter(new FileStream(filePath.ParseEnvironmentVariable(), FileMode.Append, FileAccess.Write, FileShare.Read, 1024, true)));

            });

            return this;
        }
        /// <summary>
        /// Adds masking rules. The caller's configuration runs first, then the built-in rules when
        /// withDefaults is true, and finally sanitize.Build() completes the sanitizer.
        /// </summary>
        public WelsavelLoggerOptions Sanitize(Action<SanitizeConfiguration> configuration = null, bool withDefaults = true)
        {
            _builder.Add((conf, template) =>
            {
                var sanitize = conf.Sanitizer();
                // A null configuration skips straight to the defaults.
                if (configuration != null)
                {
                    configuration(sanitize);
                }

                if (withDefaults)
                {
                    // Each Sanitize call maps a set of property names to a masking function or a
                    // fixed replacement. The chain returns the same sanitizer, so all rules land
                    // on one instance. A masking function that throws logs to SelfLog and returns
                    // "[sanitized error]" instead of the value.
                    sanitize.Sanitize(
                   new[] { "cardNumber", "cardNo", "card", "pan", "creditCard", "cardAlias", "creditCardNumber" },

                                card =>
                                {
                                    try
                                    {

                                        if (string.IsNullOrWhiteSpace(card))
                                            return string.Empty;

                                        // Keeps the first six digits and appends ten asterisks.
                                        // "4111-1111-1111-1111" becomes "411111**********".
                                        // Non-digit characters are dropped before counting.
                                        return string.Join("", card.Where(x => char.IsNumber(x)).Take(6)) + "**********";

                                    }
                                    catch (Exception ex)
                                    {
                                        Serilog.Debugging.SelfLog.WriteLine(ex.ToString());
                                        return "[sanitized error]";
                                    }
                                }
                    ).Sanitize(
                                //Sanitize name related properties
                                new[] { "name", "surname", "cardHolderName", "cardHolder", "ad", "soyad", "fullName", "firstName", "lastName" },
                                name =>
                                {
                                    try
                                    {

                                        // Values shorter than three characters, blank ones
                                        // included, pass through unmasked.
                                        if (string.IsNullOrWhiteSpace(name) || name.Length < 3)
                                            return name;
                                        // Keeps two characters, so "abcdef" becomes "ab****".
                                        return name?[..2] + "****";
                                    }
                                    catch (Exception e)
                                    {
                                        Serilog.Debugging.SelfLog.WriteLine(e.ToString());
                                        return "[sanitized error]";
                                    }
                                }
                            ).Sanitize(new[] { "cvv", "cvv2", "cvc", "cv2", "cvc2", "cvcnumber" }, "***").
                            Sanitize(new[] { "expYear", "expMonth", "expire", "expireMonth", "expireYear", "expireDate", "expireDateYear", "expireDateMonth" }, "**")
                            .Sanitize(
                                            new[] { "email", "eposta" },
                                            email =>
                                            {
                                                try
                                                {

                                                    if (string.IsNullOrWhiteSpace(email))
                                                        return string.Empty;


                                                    // A value without '@' gives a single part, so
                                                    // parts[1] throws and the catch returns "[sanitized
                                                    // error]". Anything after a second '@' is dropped.
                                                    var parts = email.Split('@');
                                                    if (string.IsNullOrWhiteSpace(parts[0]) || parts[0].Length < 3)
                                                        return parts[0] + "******" + "@" + parts[1];

                                                    return parts[0][..2] + "******" + "@" + parts[1];
                                                }
                                                catch (Exception e)
                                                {
                                                    Serilog.Debugging.SelfLog.WriteLine(e.ToString());
                                                    return "[sanitized error]";
                                                }
                                            }
                            ).Sanitize(
                                new[] { "phone", "mobile", "mobilephone", "ceptelefonu", "telefon", "gsm", "phoneNumber", "tel", "pbx" },
                                phone =>
                                {
                                    try
                                    {

                                        if (string.IsNullOrWhiteSpace(phone))
                                            return string.Empty;

                                        // Digits only. "(012) 345 67 890" becomes "01234567890".
                                        var sensitive = new string(phone.Where(x => char.IsNumber(x)).ToArray());

                                        // With a leading 0, keeps five digits plus the digits at
                                        // indexes 9 and 10, so "01234567890" becomes
                                        // "01234****90". Otherwise, it keeps four digits plus the
                                        // digits at indexes 8 and 9, so "1234567890" becomes
                                        // "1234****90". Shorter inputs, or inputs with no digits
                                        // at all, throw and end in "[sanitized error]".
                                        if (sensitive[0] == '0')
                                            return sensitive[..5] + "****" + sensitive.Substring(9, 2);
                                        else
                                            return sensitive[..4] + "****" + sensitive.Substring(8, 2);
                                    }
                                    catch (Exception e)
                                    {
                                        Serilog.Debugging.SelfLog.WriteLine(e.ToString());
                                        return "[sanitized error]";
                                    }
                                }

                                ).Sanitize("password", "***").Sanitize(new[] { "storekey", "merchantsafekey", "invoice_addr" }, "#sanitized-data#")
                            .Sanitize(new[] { "tckn", "tck" }, "#sanitized-data#");
                }
                // Runs after every rule is added, so the sanitizer is completed with the full rule
                // set.
                sanitize.Build();
            });

            return this;
        }
        /// <summary>
        /// Drops any event for which func returns true. It applies to the root configuration, so it
        /// affects every sink.
        /// </summary>
        public WelsavelLoggerOptions ByExclude(Func<LogEvent, bool> func)
        {
            _builder.Add((conf, template) =>
            {
                conf.Filter.ByExcluding(func);
            });

            return this;
        }
        /// <summary>
        /// Attaches a fixed property to every event and adds its token to the template. With
        /// destructureObjects true, complex values are logged as structures. Each call inserts at
        /// index 1, so With("A", ...) followed by With("B", ...) produces "[..] {B} {A}
        /// {AssemblyName} ...".
        /// </summary>
        public WelsavelLoggerOptions With<T>(string key, T value)
        {
            _outputTemplateTokens.Insert(1, "{" + key + "}");
            _builder.Add((conf, template) =>
            {
                conf.Enrich.WithProperty(key, value, true);
            });

            return this;
        }

        /// <summary>
        /// Adds one property per public property of the static type T, not of obj's runtime type.
        /// Values are read by reflection when Build runs, so changes to obj before Build are picked
        /// up.
        /// </summary>
        public WelsavelLoggerOptions With<T>(T obj)
        {
            var props = typeof(T).GetProperties();
            foreach (var prop in props)
            {
                _outputTemplateTokens.Insert(1, "{" + prop.Name + "}");
                _builder.Add((conf, template) =>
                {
                    // Each loop iteration has its own prop variable, so every action reads its own
                    // property.
                    conf.Enrich.WithProperty(prop.Name, prop.GetValue(obj), false);
                });
            }

            return this;
        }
        /// <summary>
        /// Adds a property whose value comes from a function of the service provider.
        /// WithExpression receives _serviceProvider as it is at Build time.
        /// </summary>
        public WelsavelLoggerOptions With(string key, Func<IServiceProvider, string> value)
        {
            _outputTemplateTokens.Insert(1, "{" + key + "}");
            _builder.Add((conf, template) =>
            {
                conf.Enrich.WithExpression(key, value, _serviceProvider);
            });
            return this;
        }
        /// <summary>
        /// Sets the root minimum level. Per-sink minimumLevel values can only narrow this further.
        /// </summary>
        public WelsavelLoggerOptions SetMinimumLevel(LogEventLevel level)
        {
            _builder.Add((conf, template) =>
            {
                conf.MinimumLevel.Is(level);
            });
            return this;
        }
        /// <summary>
        /// Sets a separate minimum level for events whose source context starts with source.
        /// </summary>
        public WelsavelLoggerOptions Override(string source, LogEventLevel level)
        {
            _builder.Add((conf, template) =>
            {
                conf.MinimumLevel.Override(source, level);
            });
            return this;
        }
        /// <summary>
        /// Binds the "WelsavelLogger" section into LogConfiguration. It needs either the argument
        /// or an IConfiguration registered in _serviceProvider.
        /// </summary>
        private LogConfiguration LoadConfiguration(IConfiguration conf)
        {
            var configuration = conf ?? (IConfiguration)_serviceProvider.GetService(typeof(IConfiguration));
            LogConfiguration config = new LogConfiguration();
            configuration.GetSection("WelsavelLogger").Bind(config);
            return config;
        }
        /// <summary>
        /// Maps each non-null config section onto the matching fluent method, always with async
        /// sinks. A section's Expression string, when present, becomes an include-only filter for
        /// that sink.
        /// </summary>
        public WelsavelLoggerOptions ReadFromConfig(IConfiguration configuration = null)
        {
            var conf = LoadConfiguration(configuration);
            if (conf.File != null)
            {
                // With no Expression, the sink gets no filter. Otherwise only events matching the
                // expression reach it. The same pattern repeats for every sink below.
                if (conf.File.Expression == null)
                AddFileLogger(conf.File.Path, true, null, minimumLevel: conf.File.MinimumLevel);
                else
                    AddFileLogger(conf.File.Path, true, null, x => x.ByIncludingOnly(conf.File.Expression), conf.File.MinimumLevel);
            }
            if (conf.Elk != null)
            {
                // The template version is fixed at ESv6 here, whatever the cluster runs.
                if(conf.Elk.Expression==null)
                     AddElasticSearch(conf.Elk.Url, conf.Elk.Index, version: "ESv6", minimumLevel: conf.Elk.MinimumLevel);
                else
                    AddElasticSearch(conf.Elk.Url, conf.Elk.Index, "ESv6", true, x => x.ByIncludingOnly(conf.Elk.Expression), conf.Elk.MinimumLevel);
            }
            if (conf.Http != null)
            {
                if(conf.Http.Expression==null)
                    AddHttp(conf.Http.Url, conf.Http.Headers, minimumLevel: conf.Http.MinimumLevel);
                else
                    AddHttp(conf.Http.Url, conf.Http.Headers, true, x => x.ByIncludingOnly(conf.Http.Expression), conf.Http.MinimumLevel);
            }
            if (conf.MongoDb != null)
            {
                if(conf.MongoDb.Expression==null)
                    AddMongoDb(conf.MongoDb.DatabaseUrl, conf.MongoDb.Collection, minimumLevel: conf.MongoDb.MinimumLevel);
                else
                    AddMongoDb(conf.MongoDb.DatabaseUrl, conf.MongoDb.Collection, true, x => x.ByIncludingOnly(conf.MongoDb.Expression), conf.MongoDb.MinimumLevel);
            }
            if (conf.Grafana != null)
            {
                // Loki is configured with empty login and password strings.
                if(conf.Grafana.Expression==null)
                    AddGrafanaLoki(conf.Grafana.Url, "", "", true, minimumLevel: conf.Grafana.MinimumLevel);
                else
                    AddGrafanaLoki(conf.Grafana.Url, "", "", true, filter: x => x.ByIncludingOnly(conf.Grafana.Expression), minimumLevel: conf.Grafana.MinimumLevel);
            }
            if (conf.MsSql != null)
            {
                if(conf.MsSql.Expression==null)
                    AddMsSql(conf.MsSql.ConnectionString, conf.MsSql.Table, minimumLevel: conf.MsSql.MinimumLevel);
                else
                    AddMsSql(conf.MsSql.ConnectionString, conf.MsSql.Table, true, x => x.ByIncludingOnly(conf.MsSql.Expression), conf.MsSql.MinimumLevel);
            }
            if (conf.Console != null)
            {
                if(conf.Console.Expression==null)
                    AddConsole(null, minimumLevel: conf.Console.MinimumLevel);
                else
                    AddConsole(x => x.ByIncludingOnly(conf.Console.Expression), conf.Console.MinimumLevel);
            }
            if (conf.MinimumLevel.HasValue)
            {
                SetMinimumLevel(conf.MinimumLevel.Value);
            }
            // Each configured key/value becomes a string property and a template token, in the
            // same order as the dictionary.
            if(conf.With!=null && conf.With.Count > 0)
            {
                foreach(var w in conf.With)
                {
                    With<string>(w.Key, w.Value);
                }
            }
            // Overrides are supported only for the "Microsoft" and "System" source prefixes.
            if(conf.Override!=null)
            if(conf.Override.Microsoft!=null)
                {
                    Override("Microsoft", conf.Override.Microsoft.Value);
                }
            if (conf.Override != null)
                if (conf.Override.System != null)
                {
                    Override("System", conf.Override.System.Value);
                }
            if (conf.Exclude != null)
            {
                // Pairs event properties with Exclude entries by key, and drops the event when any
                // matching non-null scalar's text matches that entry's regex. For example, an
                // entry {"RequestPath": "^/health"} drops events whose RequestPath starts with
                // "/health". Missing and non-scalar properties never match.
                ByExclude(@event => @event.Properties.Join(conf.Exclude, x => x.Key, x => x.Key, (a, b) => a.Value is Serilog.Events.ScalarValue { Value: not null } scalar && Regex.IsMatch(scalar.Value.ToString(), b.Value)).Any(x => x));
            }
            if(conf.Sanitize!=null)
            {
                Sanitize(c =>
                {
                    if (!string.IsNullOrWhiteSpace(conf.Sanitize.Sanitize))
                    {
                        // The patterns are a comma-separated list. Entries are trimmed, and empty
                        // ones are skipped, so "a, ,b" yields "a" and "b".
                        foreach (string sanitize in conf.Sanitize.Sanitize.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray())
                        {
                            // Each pattern is replaced with ReplaceString, or "*" when that is
                            // unset.
                            c.SanitizeViaRegex(sanitize, conf.Sanitize.ReplaceString ?? "*", conf.Sanitize.IgnoreCase, conf.Sanitize.OnlyPrimitive);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(conf.Sanitize.Ignore))
                    {
                        // Property names listed here use the same comma-splitting rules and are
                        // passed to IgnoreProp with the same IgnoreCase flag.
                        string[] ignores = conf.Sanitize.Ignore.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                        c.IgnoreProp(conf.Sanitize.IgnoreCase, ignores);
                    }
                }, conf.Sanitize.SetDefaults);
            }
            // A blank SelfLog path leaves Serilog's diagnostics unconfigured.
            if(!string.IsNullOrWhiteSpace(conf.SelfLog))
            {
                this.SelfLog(conf.SelfLog);
            }
            return this;
        }
    }
}
