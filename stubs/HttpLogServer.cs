/*
 * A stand-in for the HTTP log servers, not a real one: it records Serilog.Sinks.Http's posts (their
 * headers and each event of the JSON array), Grafana Loki's pushes (each stream's lines) and
 * Elasticsearch's bulk requests (each document under its index). To Elasticsearch's clients it
 * answers GET / as a 7.x server and accepts its template calls.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LogServerStubs;

public class HttpLogServer : Recorder
{
    public static async Task<HttpLogServer> Start(int port)
    {
        var server = new HttpLogServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.Run(server.Handle);
        await app.StartAsync();
        server.Port = new Uri(app.Urls.First()).Port;
        return server;
    }

    async Task Handle(HttpContext context)
    {
        var request = context.Request;
        var body = await new StreamReader(request.Body).ReadToEndAsync();
        var path = request.Path.Value ?? "";
        if (path == "/" && HttpMethods.IsGet(request.Method))
        {
            context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
            await context.Response.WriteAsJsonAsync(new { version = new { number = "7.17.0" } });
        }
        else if (path == "/loki/api/v1/push")
        {
            foreach (var stream in JsonNode.Parse(body)["streams"].AsArray())
                foreach (var value in stream["values"].AsArray())
                    Record("loki " + value[1]);
            context.Response.StatusCode = 204;
        }
        else if (path.EndsWith("/_bulk"))
        {
            var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var items = new JsonArray();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                var index = JsonNode.Parse(lines[i])["index"]["_index"].ToString();
                Record($"elasticsearch {index} {lines[i + 1]}");
                items.Add(new JsonObject { ["index"] = new JsonObject { ["_index"] = index, ["status"] = 201 } });
            }
            await context.Response.WriteAsJsonAsync(new JsonObject { ["took"] = 1, ["errors"] = false, ["items"] = items });
        }
        else if (path.StartsWith("/_template"))
        {
            await context.Response.WriteAsJsonAsync(new { acknowledged = true });
        }
        else
        {
            Record("http headers " + string.Join("; ", request.Headers.Select(h => $"{h.Key}: {h.Value}")));
            foreach (var logEvent in JsonNode.Parse(body).AsArray())
                Record("http event " + logEvent.ToJsonString());
        }
    }
}
