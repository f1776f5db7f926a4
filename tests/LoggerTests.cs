/*
 * Tests that drive WelsavelLogFactory.CreateLogger through its fluent options callback, write
 * events, and then read back what the sinks produced. Most tests go through TestLog.Read, which
 * closes the static logger before reading the files. Together they pin down the default output
 * template, path expansion, filters, minimum levels, source-context overrides, binding from
 * configuration, and the Enrich.WithExpression extension. The first test asserts that the returned
 * logger is also Log.Logger, so every test shares that global state.
 */
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Events;
using Xunit;

namespace Welsavel.CommonLogger.Tests;

public class LoggerTests
{
    [Fact]
    public void CreateLogger_applies_base_enrichment_and_the_options_with_values()
    {
        var directory = TestLog.NewDirectory();
        // The second argument maps a requested type to a value: typeof(string) gives the user name
        // and every other type gives null. The "User" enricher reaches this mapping through
        // provider.GetService.
        var logger = WelsavelLogFactory.CreateLogger(options => options
            .AddFileLogger(Path.Combine(directory, "app.log"), isAsync: false)
            .With("App", "shop")
            .With(new { Region = "eu", Tier = 2 })
            .With("User", provider => (string)provider.GetService(typeof(string))),
            type => type == typeof(string) ? "alice" : null);

        Assert.Same(logger, Log.Logger);
        logger.Information("Hello {Who}", "world");

        var line = TestLog.Read(directory);
        Assert.Contains("Hello world", line);
        // Each With adds its token to the default template, after the timestamp and level.
        var assembly = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
        // The expected order runs newest first. The last With comes right after the bracket, the
        // anonymous object's properties follow in reverse (Tier 2, then Region eu), then App, and
        // finally the entry assembly, environment and machine name.
        Assert.Contains($"] alice 2 eu shop {assembly} Production {Environment.MachineName}", line);
    }

    [Fact]
    public void AddFileLogger_expands_the_path_and_applies_template_filter_and_minimum_level()
    {
        var directory = TestLog.NewDirectory();
        // The path on the next line uses %WELSAVEL_TEST_DIR%, so the variable must be set before
        // CreateLogger expands it. It stays set for the rest of the process.
        Environment.SetEnvironmentVariable("WELSAVEL_TEST_DIR", directory);
        var logger = WelsavelLogFactory.CreateLogger(options => options.AddFileLogger(
            "%WELSAVEL_TEST_DIR%/app.log", isAsync: true, "{Level:u3} {Message}{NewLine}",
            filter => filter.ByExcluding(e => e.MessageTemplate.Text.Contains("skip")), LogEventLevel.Warning));

        // Only "keep" survives: "too low" is below the Warning minimum, and "skip" is dropped by
        // the ByExcluding filter. The u3 format then renders its level as WRN.
        logger.Information("too low");
        logger.Warning("keep");
        logger.Warning("skip");

        Assert.Equal("WRN keep" + Environment.NewLine, TestLog.Read(directory));
    }

    [Fact]
    public void AddConsole_writes_events_with_the_default_template()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            WelsavelLogFactory.CreateLogger(options => options.AddConsole()).Information("to the console");
            // Flushing inside the try, before Console.Out is restored, keeps the event in the
            // captured writer.
            Log.CloseAndFlush();
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Matches(@"^\[\d\d:\d\d:\d\d INF\] .* to the console", output.ToString());
    }

    [Fact]
    public void SelfLog_receives_an_enricher_error()
    {
        var directory = TestLog.NewDirectory();
        var selfLog = Path.Combine(directory, "self.txt");
        // The enricher throws on every event, yet Information returns normally. The assertion
        // expects the exception text in self.txt instead.
        WelsavelLogFactory.CreateLogger(options => options.SelfLog(selfLog)
            .With("Broken", provider => throw new InvalidOperationException("enricher failed")))
            .Information("event");
        // SelfLog is process-wide, so it is turned off before other tests run. Read then finds
        // self.txt as the only file.
        Serilog.Debugging.SelfLog.Disable();

        Assert.Contains("enricher failed", TestLog.Read(directory));
    }

    [Fact]
    public void Levels_exclusions_and_overrides_drop_events()
    {
        var directory = TestLog.NewDirectory();
        // Trace of the five events: "info" is below Warning; "secret warning" is excluded by its
        // prefix; "noisy warning" comes from Noisy.Part, which the Noisy override raises to Error;
        // "noisy error" passes; and "warning" passes.
        var logger = WelsavelLogFactory.CreateLogger(options => options
            .AddFileLogger(Path.Combine(directory, "app.log"), false, "{Message}{NewLine}")
            .SetMinimumLevel(LogEventLevel.Warning)
            .Override("Noisy", LogEventLevel.Error)
            .ByExclude(e => e.MessageTemplate.Text.StartsWith("secret")));

        logger.Information("info");
        logger.Warning("secret warning");
        logger.ForContext(Serilog.Core.Constants.SourceContextPropertyName, "Noisy.Part").Warning("noisy warning");
        logger.ForContext(Serilog.Core.Constants.SourceContextPropertyName, "Noisy.Part").Error("noisy error");
        logger.Warning("warning");

        Assert.Equal($"noisy error{Environment.NewLine}warning{Environment.NewLine}", TestLog.Read(directory));
    }

    [Fact]
    public void ReadFromConfig_applies_the_WelsavelLogger_section()
    {
        var directory = TestLog.NewDirectory();
        // Expected trace: ann passes; bot7 matches the ^bot exclusion; zed fails the File
        // expression; null still passes and renders as "null"; the destructured Who is kept; the
        // Information event is below Warning; and the Microsoft.Hosting event falls under the
        // Error override. That leaves three lines.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["WelsavelLogger:File:Path"] = Path.Combine(directory, "app.log"),
            ["WelsavelLogger:File:Expression"] = "Who <> 'zed'",
            ["WelsavelLogger:MinimumLevel"] = "Warning",
            ["WelsavelLogger:With:Team"] = "core",
            ["WelsavelLogger:Exclude:Who"] = "^bot",
            ["WelsavelLogger:Override:Microsoft"] = "Error",
        }).Build();
        var logger = WelsavelLogFactory.CreateLogger(options => options.ReadFromConfig(configuration));

        foreach (var who in new[] { "ann", "bot7", "zed", null })
            logger.Warning("Warned {Who}", who);
        logger.Warning("Warned {@Who}", new { Name = "bot8" });
        logger.Information("Informed {Who}", "ann");
        logger.ForContext(Serilog.Core.Constants.SourceContextPropertyName, "Microsoft.Hosting").Warning("Warned {Who}", "ms");

        var lines = TestLog.Read(directory).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Collection(lines, line => Assert.Matches(@"\] core .* Warned ann$", line),
            line => Assert.EndsWith("Warned null", line), line => Assert.Contains("Warned {", line));
    }

    [Fact]
    public void WithExpression_computes_the_property_for_each_event_from_either_source()
    {
        var sink = new ListSink();
        var calls = 0;
        // The logger is built directly, so Log.Logger is untouched and ListSink holds the events.
        // The first overload hands the function a resolve delegate, and the second hands it a
        // provider. Each runs once per event, so calls makes the values r1 and then r2.
        var logger = new LoggerConfiguration()
            .Enrich.WithExpression("Resolved", resolve => resolve(typeof(string)) + (++calls).ToString(), type => "r")
            .Enrich.WithExpression("Provided", provider => provider.GetService(typeof(string)) + "p", new WelsavelServiceProvider(type => "s"))
            .WriteTo.Sink(sink)
            .CreateLogger();

        logger.Information("one");
        logger.Information("two");

        // The property values are scalar strings, so ToString wraps them in quotes.
        Assert.Equal(new[] { "\"r1\"", "\"r2\"" }, sink.Events.Select(e => e.Properties["Resolved"].ToString()));
        Assert.Equal("\"sp\"", sink.Events[1].Properties["Provided"].ToString());
    }
}
