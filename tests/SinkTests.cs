/*
 * Each test starts a LogServerStubs server and logs through the matching Add* sink. It then uses
 * LogAndWait to flush and collect the server's Records lines that start with a given prefix. The
 * assertions check what each stub recorded: HTTP posts and headers, Loki lines, Elasticsearch
 * index names, MongoDB collections, and SQL Server table creation.
 */
using LogServerStubs;
using Serilog;
using Xunit;

namespace Welsavel.CommonLogger.Tests;

// Each test starts the stand-in its sink needs on a free loopback port.
public class SinkTests
{
    /// <summary>
    /// This flushes the static logger and then polls up to 100 times at 100 ms, about 10 seconds in
    /// all. If nothing arrives it returns an empty array, so the assertion fails rather than
    /// hanging.
    /// </summary>
    static string[] LogAndWait(Recorder server, string prefix, Action<WelsavelLoggerOptions> sink, int events = 1)
    {
        var logger = WelsavelLogFactory.CreateLogger(sink);
        for (int i = 0; i < events; i++)
            logger.Information("Delivered {Number}", i);
        Log.CloseAndFlush();
        for (var waited = 0; waited < 100 && !server.Records.Any(r => r.StartsWith(prefix)); waited++)
            Thread.Sleep(100);
        return server.Records.Where(r => r.StartsWith(prefix)).ToArray();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AddHttp_posts_every_event_with_the_given_headers(bool withHeaders)
    {
        var server = await HttpLogServer.Start(0);
        // Passing null headers means the "http headers" record must not carry the key; the
        // assertion on the last line checks both cases.
        var headers = withHeaders ? new Dictionary<string, string> { ["X-Api-Key"] = "secret" } : null;

        var events = LogAndWait(server, "http event", options => options.AddHttp($"http://127.0.0.1:{server.Port}/logs", headers), 20);

        Assert.Equal(20, events.Length);
        // The posted body of the last event still contains the raw message template, not only the
        // rendered text.
        Assert.Contains("Delivered {Number}", events[19]);
        Assert.Equal(withHeaders, server.Records.Any(r => r.StartsWith("http headers") && r.Contains("X-Api-Key: secret")));
    }

    [Fact]
    public async Task AddGrafanaLoki_pushes_lines_rendered_with_the_template()
    {
        var server = await HttpLogServer.Start(0);

        var lines = LogAndWait(server, "loki", options => options.AddGrafanaLoki($"http://127.0.0.1:{server.Port}", "", ""));

        Assert.Matches($@"^loki \[\d\d:\d\d:\d\d INF\] .* {Environment.MachineName} .* Delivered 0", Assert.Single(lines));
    }

    [Fact]
    public async Task AddElasticSearch_indexes_documents_in_the_dated_index()
    {
        var server = await HttpLogServer.Start(0);

        var documents = LogAndWait(server, "elasticsearch", options => options.AddElasticSearch($"http://127.0.0.1:{server.Port}", "orders"));

        // The index name is the given prefix followed by a dotted year, month and day.
        Assert.Matches(@"^elasticsearch orders-\d{4}\.\d\d\.\d\d .*Delivered 0", Assert.Single(documents));
    }

    [Fact]
    public void AddMongoDb_inserts_documents_into_the_named_collection()
    {
        var server = MongoServer.Start(0);

        var documents = LogAndWait(server, "mongodb", options => options.AddMongoDb($"mongodb://127.0.0.1:{server.Port}/logs", "events"));

        // The recorded namespace joins the database from the connection string path with the
        // collection name. The document carries both the template and the Number property.
        Assert.Matches(@"^mongodb logs\.events .*Delivered \{Number\}.*""Number"" : 0", Assert.Single(documents));
    }

    [Fact]
    public void AddMsSql_creates_the_named_table_with_xml_properties()
    {
        var server = SqlServer.Start(0);

        var batches = LogAndWait(server, "sql", options => options.AddMsSql($"Server=127.0.0.1,{server.Port};Database=logs;User Id=sa;Password=none;Encrypt=False", "Events"));

        // The stub may record several batches, so any one of them must hold the table creation
        // with an XML Properties column.
        Assert.Contains(batches, batch => batch.Contains("CREATE TABLE [dbo].[Events]") && batch.Contains("[Properties] XML"));
    }
}
