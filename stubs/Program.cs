/*
 * Starts the log server stand-ins on 127.0.0.1: `http PORT` (HTTP sink, Grafana Loki and
 * Elasticsearch), `mongodb PORT` and `mssql PORT`, each pair as often as wanted. Each prints what
 * arrives until the program is stopped.
 */
using LogServerStubs;

for (int i = 0; i + 1 < args.Length; i += 2)
{
    int port = int.Parse(args[i + 1]);
    Recorder server = args[i] switch
    {
        "http" => await HttpLogServer.Start(port),
        "mongodb" => MongoServer.Start(port),
        "mssql" => SqlServer.Start(port),
        _ => throw new ArgumentException("unknown stand-in " + args[i])
    };
    Console.WriteLine($"{args[i]} stand-in listening on 127.0.0.1:{server.Port}");
}

await Task.Delay(Timeout.Infinite);
