/*
 * A stand-in for SQL Server, not a real one: it speaks just enough TDS for the SQL Server sink's
 * client. Pre-login is answered with encryption not supported, so the connection string must say
 * Encrypt=False; login7 gets LOGINACK and DONE; each SQL batch is recorded and answered with
 * DONE. It keeps no tables or rows: the bulk-copy query is answered with an error that says so.
 */
using System.Text;

namespace LogServerStubs;

public class SqlServer : Recorder
{
    const byte SqlBatch = 0x01, Login7 = 0x10, PreLogin = 0x12, Reply = 0x04;

    public static SqlServer Start(int port)
    {
        var server = new SqlServer();
        server.Listen(port, server.Serve);
        return server;
    }

    void Serve(Stream stream, BinaryReader reader)
    {
        while (true)
        {
            // A message is one or more packets; the last one's status has bit 0 (end of message) set.
            var message = new MemoryStream();
            byte type, status;
            do
            {
                var header = reader.ReadBytes(8);
                if (header.Length < 8)
                    return;
                type = header[0];
                status = header[1];
                message.Write(reader.ReadBytes((header[2] << 8 | header[3]) - 8));
            } while ((status & 1) == 0);

            var tokens = new MemoryStream();
            var writer = new BinaryWriter(tokens, Encoding.Unicode);
            if (type == PreLogin)
            {
                // Options VERSION and ENCRYPTION (2: not supported), the terminator, then their data.
                writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
            }
            else if (type == Login7)
            {
                var name = Encoding.Unicode.GetBytes("stand-in");
                writer.Write((byte)0xAD);
                writer.Write((short)(10 + name.Length));
                writer.Write((byte)1);
                writer.Write(new byte[] { 0x74, 0, 0, 4 });
                writer.Write((byte)(name.Length / 2));
                writer.Write(name);
                writer.Write(new byte[] { 16, 0, 0, 0 });
                Done(writer, 0);
            }
            else
            {
                var bytes = message.ToArray();
                // A SQL batch starts with ALL_HEADERS, whose first four bytes give its length.
                var text = type == SqlBatch ? Encoding.Unicode.GetString(bytes, BitConverter.ToInt32(bytes, 0), bytes.Length - BitConverter.ToInt32(bytes, 0)) : "";
                Record("sql " + text);
                if (text.Contains("FMTONLY"))
                {
                    Error(writer, "This SQL Server stand-in keeps no tables or rows.");
                    Done(writer, 2);
                }
                else
                {
                    Done(writer, 0);
                }
            }

            var payload = tokens.ToArray();
            var packet = new byte[] { Reply, 1, (byte)((payload.Length + 8) >> 8), (byte)(payload.Length + 8), 0, 0, 1, 0 };
            stream.Write(packet.Concat(payload).ToArray());
        }
    }

    static void Done(BinaryWriter writer, short status)
    {
        writer.Write((byte)0xFD);
        writer.Write(status);
        writer.Write((short)0);
        writer.Write(0L);
    }

    static void Error(BinaryWriter writer, string message)
    {
        var text = Encoding.Unicode.GetBytes(message);
        writer.Write((byte)0xAA);
        writer.Write((short)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
        writer.Write(50000);
        writer.Write((byte)1);
        writer.Write((byte)16);
        writer.Write((short)message.Length);
        writer.Write(text);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write(0);
    }
}
