/*
 * Each test starts a real Kestrel host on a loopback port the OS picks, sends requests through
 * HttpClient, stops the host and splits into lines the text TestLog.Read gives for a fresh
 * directory. App is the shared pipeline: the request-logging middleware a test passes in, then a
 * handler that logs two events. CorrelationIds keeps the first word of each line, which the tests'
 * templates make the correlation id, and groups those words by request.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Text.RegularExpressions;
using Xunit;

namespace Welsavel.CommonLogger.Tests;

public class HostTests
{
    // Two events per request, then the request logging middleware's own.
    static void App(IApplicationBuilder app, Action<IApplicationBuilder> requestLogging)
    {
        // Added before app.Run, since Run ends the pipeline and middleware added after it would
        // never see a request.
        requestLogging(app);
        app.Run(async context =>
        {
            var logger = context.RequestServices.GetRequiredService<ILogger<HostTests>>();
            logger.LogInformation("first");
            logger.LogInformation("second");
            await context.Response.WriteAsync("ok");
        });
    }

    static async Task<string[]> Serve(IHostBuilder builder, string directory, Action<IWebHostBuilder> web, params HttpRequestMessage[] requests)
    {
        // Port 0 lets the OS pick a free port, read back from IServerAddressesFeature once the
        // host has started; a UseUrls inside the web callback runs later and wins, as in the IPv6
        // case.
        using var host = builder.ConfigureWebHost(w => web(w.UseKestrel().UseUrls("http://127.0.0.1:0"))).Build();
        await host.StartAsync();
        var address = host.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>().Addresses.First();
        using var client = new HttpClient { BaseAddress = new Uri(address) };
        foreach (var request in requests)
            (await client.SendAsync(request)).EnsureSuccessStatusCode();
        await host.StopAsync();
        // RemoveEmptyEntries drops the empty piece after the final newline.
        return TestLog.Read(directory).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }

    static HttpRequestMessage Get(string path, string header = null, string value = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (header != null)
            request.Headers.Add(header, value);
        return request;
    }

    [Theory]
    [InlineData("127.0.0.1", "127.0.0.1")]
    [InlineData("[::1]", "::1")]
    public async Task Web_host_logs_requests_with_the_client_address(string host, string address)
    {
        var directory = TestLog.NewDirectory();
        var lines = await Serve(new HostBuilder(), directory, web => web.UseUrls($"http://{host}:0")
            .UseWelsavelLogger(options => options.AddFileLogger(Path.Combine(directory, "app.log"), false))
            .Configure(app => App(app, a => a.UseWelsavelRequestLogging())), Get("/web"));

        address = Regex.Escape(address);
        // The address is expected twice, once from the client IP property and once as
        // address:port. [0-9a-f-]{36} fits a Guid's 32 hex digits plus 4 hyphens. Joining with \n
        // lets one unanchored pattern search every line.
        Assert.Matches($@"INF\] \S+ Production \S+ {address} [0-9a-f-]{{36}} HTTP GET /web {address}:\d+ responded 200", string.Join("\n", lines));
    }

    [Fact]
    public async Task Generic_host_reads_its_configuration_and_runs_the_request_enricher()
    {
        var directory = TestLog.NewDirectory();
        // The colons nest the keys, so File:Path binds to LogConfiguration.File.Path and
        // With:Service becomes the With entry "Service", which the assertion expects as "orders".
        var builder = new HostBuilder()
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["WelsavelLogger:File:Path"] = Path.Combine(directory, "app.log"),
                ["WelsavelLogger:With:Service"] = "orders",
            }))
            .UseWelsavelLogger(options => options.ReadFromConfig());
        var lines = await Serve(builder, directory, web => web.Configure(app => App(app, a => a.UseWelsavelRequestLogging(
            "{RequestPath} from {RemoteIP} as {Agent}", (diagnostic, http) => diagnostic.Set("Agent", http.Request.Headers.UserAgent.ToString())))),
            Get("/generic", "User-Agent", "probe/1"));

        Assert.Matches(@"INF\] orders .* /generic from 127\.0\.0\.1 as probe/1", string.Join("\n", lines));
    }

    static async Task<string[][]> CorrelationIds(IHostBuilder builder, string directory, params HttpRequestMessage[] requests)
    {
        var lines = await Serve(builder, directory, web => web.Configure(app => App(app, a => a.UseWelsavelRequestLogging())), requests);
        // Three events a request: first, second, and the request logging middleware's.
        return lines.Where(line => line.EndsWith(" first") || line.EndsWith(" second") || line.Contains(" responded ")).Select(line => line.Split(' ')[0]).Chunk(3).ToArray();
    }

    [Fact]
    public async Task Base_configuration_takes_the_correlation_id_header_or_one_new_id_per_request()
    {
        var directory = TestLog.NewDirectory();
        // Only a file sink is added, so the CorrelationId the template prints has to come from the
        // base configuration's enricher.
        var builder = new HostBuilder().UseWelsavelLogger(options => options.AddFileLogger(Path.Combine(directory, "app.log"), false, "{CorrelationId} {Message}{NewLine}"));
        var ids = await CorrelationIds(builder, directory, Get("/a", "x-correlation-id", "abc"), Get("/b"), Get("/c"));

        // /a sent the header, so all three events carry "abc"; /b and /c each get one Guid of
        // their own.
        Assert.Equal(new[] { "abc", "abc", "abc" }, ids[0]);
        Assert.All(ids.Skip(1), request => Assert.Single(request.Distinct()));
        Assert.True(Guid.TryParse(ids[1][0], out _));
        Assert.NotEqual(ids[1][0], ids[2][0]);
    }

    [Theory]
    [InlineData("x-request-id", "req-9")]
    [InlineData(null, null)]
    public async Task Correlation_enrichers_take_their_own_header_or_ignore_headers(string headerKey, string expected)
    {
        var directory = TestLog.NewDirectory();
        // The enricher news up its own HttpContextAccessor, which shares the static AsyncLocal
        // holder; that holder is filled only when an accessor is registered, so without this call
        // HttpContext stays null and no id is added.
        var builder = new HostBuilder().ConfigureServices(services => services.AddHttpContextAccessor()).UseSerilog((context, configuration) =>
            (headerKey == null ? configuration.Enrich.WithCorrelationId() : configuration.Enrich.WithCorrelationIdHeader(headerKey))
                .WriteTo.File(Path.Combine(directory, "app.log"), outputTemplate: "{CorrelationId} {Message}{NewLine}"));
        // Both headers are sent: the header enricher must pick x-request-id over x-correlation-id,
        // and CorrelationIdEnricher, whose header key is null, must ignore both and make a Guid.
        var request = Get("/", "x-request-id", "req-9");
        request.Headers.Add("x-correlation-id", "abc");

        // One request whose three events share one id, kept in the request's items after the first
        // event.
        var id = Assert.Single(Assert.Single(await CorrelationIds(builder, directory, request)).Distinct());
        Assert.True(expected == null ? Guid.TryParse(id, out _) : id == expected, id);
    }
}
