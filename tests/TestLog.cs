/*
 * Shared helpers for the tests: a unique temporary directory per test, reading back the log files,
 * and an in-memory sink. Parallel runs are disabled because the tests share the static Log.Logger,
 * Console.Out and SelfLog.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Welsavel.CommonLogger.Tests;

static class TestLog
{
    public static string NewDirectory()
    {
        // The N format gives a hyphen-free GUID, so each call yields a new, empty directory.
        var directory = Path.Combine(Path.GetTempPath(), "welsavel-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// Closes the static logger, so every sink is flushed, and reads every file it wrote.
    public static string Read(string directory)
    {
        Log.CloseAndFlush();
        return string.Concat(Directory.GetFiles(directory).Select(file =>
        {
            // ReadWrite sharing lets the file open even if a writer still holds a handle to it.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }));
    }
}

class ListSink : ILogEventSink
{
    public List<LogEvent> Events { get; } = new();
    public void Emit(LogEvent logEvent) => Events.Add(logEvent);
}
