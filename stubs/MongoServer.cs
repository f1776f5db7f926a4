/*
 * A stand-in for a MongoDB server, not a real one: it speaks the wire protocol as far as the
 * MongoDB sink's driver needs (the legacy OP_QUERY handshake answered with OP_REPLY, then OP_MSG
 * commands) and records each inserted document under its database and collection. It keeps no
 * collections: listCollections finds none, and create, ping, endSessions and the rest answer ok.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace LogServerStubs;

/// <summary>
/// A loop per connection reads a 16-byte header (length, request id, an ignored responseTo, op
/// code) and then the rest of the message. OP_QUERY gets an OP_REPLY holding one document. OP_MSG
/// is split into its command section and its document sequences, and no reply goes out when flag
/// bit 2, moreToCome, is set.
/// </summary>
public class MongoServer : Recorder
{
    const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

    public static MongoServer Start(int port)
    {
        var server = new MongoServer();
        server.Listen(port, server.Serve);
        return server;
    }

    void Serve(Stream stream, BinaryReader reader)
    {
        while (true)
        {
            int length = reader.ReadInt32(), requestId = reader.ReadInt32();
            reader.ReadInt32();
            int opCode = reader.ReadInt32();
            var body = reader.ReadBytes(length - 16);
            if (opCode == OpQuery)
            {
                // flags, full collection name, numberToSkip, numberToReturn, then the query.
                var query = Document(body, Array.IndexOf(body, (byte)0, 4) + 9);
                var reply = new MemoryStream();
                var writer = new BinaryWriter(reply);
                writer.Write(0);
                writer.Write(0L);
                writer.Write(0);
                writer.Write(1);
                writer.Write(Answer(query, null).ToBson());
                Send(stream, requestId, OpReply, reply.ToArray());
            }
            else if (opCode == OpMsg)
            {
                int flags = BitConverter.ToInt32(body, 0);
                BsonDocument command = null;
                var documents = new List<BsonDocument>();
                for (int at = 4; at < body.Length - (flags & 1) * 4;)
                {
                    if (body[at++] == 0)
                    {
                        command = Document(body, at);
                        at += BitConverter.ToInt32(body, at);
                        continue;
                    }
                    int end = at + BitConverter.ToInt32(body, at);
                    for (at = Array.IndexOf(body, (byte)0, at + 4) + 1; at < end; at += BitConverter.ToInt32(body, at))
                        documents.Add(Document(body, at));
                }
                var answer = Answer(command, documents);
                if ((flags & 2) == 0)
                    Send(stream, requestId, OpMsg, new byte[5].Concat(answer.ToBson()).ToArray());
            }
        }
    }

    BsonDocument Answer(BsonDocument command, List<BsonDocument> documents)
    {
        switch (command.GetElement(0).Name.ToLowerInvariant())
        {
            case "hello":
            case "ismaster":
                return new BsonDocument
                {
                    { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                    { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                    { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", 1 },
                    { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "ok", 1 }
                };
            case "buildinfo":
                // A fixed answer; a real server reports its own build.
                return new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "ok", 1 } };
            case "listcollections":
                var cursor = new BsonDocument { { "id", 0L }, { "ns", command["$db"] + ".$cmd.listCollections" }, { "firstBatch", new BsonArray() } };
                return new BsonDocument { { "cursor", cursor }, { "ok", 1 } };
            case "insert":
                foreach (var document in documents)
                    Record($"mongodb {command["$db"]}.{command["insert"]} {document.ToJson()}");
                return new BsonDocument { { "n", documents.Count }, { "ok", 1 } };
            default:
                return new BsonDocument("ok", 1);
        }
    }

    static BsonDocument Document(byte[] buffer, int at)
    {
        return BsonSerializer.Deserialize<BsonDocument>(buffer[at..(at + BitConverter.ToInt32(buffer, at))]);
    }

    static void Send(Stream stream, int responseTo, int opCode, byte[] body)
    {
        var writer = new BinaryWriter(stream);
        writer.Write(body.Length + 16);
        writer.Write(responseTo + 1);
        writer.Write(responseTo);
        writer.Write(opCode);
        writer.Write(body);
        writer.Flush();
    }
}
