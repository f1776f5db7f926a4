/*
 * A small web app that logs through Welsavel.CommonLogger: the generic host's UseWelsavelLogger
 * reads the WelsavelLogger section of appsettings.json (console and file sinks, a With value, a
 * sanitize rule), and each request is logged with its caller's address and port.
 */
var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWelsavelLogger(options => options.ReadFromConfig());

var app = builder.Build();
app.UseWelsavelRequestLogging();
app.MapGet("/pay/{name}", (string name, ILogger<Program> logger) =>
{
    logger.LogInformation("Payment by {name} from {iban} with card {cardNumber}", name, "TR33 0006 1005 1978 6457 8413 26", "4111 1111 1111 1111");
    return $"Thank you, {name}";
});
app.Run();
