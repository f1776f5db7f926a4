/*
 * Stand-in support, not a server of its own: what a stand-in receives is kept in Records and
 * printed, one line a record, such as "mongodb logs.events {...}". Listen serves each TCP client
 * of a loopback port on a task of its own, until the client closes the connection.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace LogServerStubs;

public abstract class Recorder
{
    public ConcurrentQueue<string> Records { get; } = new();
    public int Port { get; protected set; }

    protected void Record(string line)
    {
        Records.Enqueue(line);
        Console.WriteLine(line);
    }

    protected void Listen(int port, Action<Stream, BinaryReader> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() =>
                {
                    using var stream = client.GetStream();
                    try
                    {
                        serve(stream, new BinaryReader(stream));
                    }
                    catch (IOException)
                    {
                        // The client closed the connection.
                    }
                });
            }
        });
    }
}
