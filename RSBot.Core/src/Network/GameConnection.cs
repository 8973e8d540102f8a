/*
 * The TCP connection to the game server. Frames are "ushort payload length, ushort opcode, byte 0,
 * byte 0, payload", little-endian, with security off. A reader thread hands each frame to
 * PacketManager.HandlePacket; the loss of the connection fires OnAgentServerDisconnected.
 */
using System.Net.Sockets;
using RSBot.Core.Event;

namespace RSBot.Core.Network;

/// <summary>
/// Owns a single game connection at a time and sends each packet through PacketManager.ServerSink.
/// Each connection gets its own reader thread, which frames incoming bytes into packets until the
/// stream ends or fails.
/// </summary>
public static class GameConnection
{
    private static TcpClient _client;
    private static NetworkStream _stream;
    private static readonly object WriteLock = new();

    public static bool Connected => _client?.Connected == true;

    public static void Connect(string host, int port)
    {
        // Drops any earlier connection first, so its reader thread finds _client changed and skips
        // the disconnect cleanup.
        Disconnect();
        var client = new TcpClient();
        client.Connect(host, port);
        _client = client;
        _stream = client.GetStream();
        PacketManager.ServerSink = Write;
        // The thread gets the client it belongs to rather than reading _client, and runs as a
        // background thread so it does not keep the process alive.
        new Thread(() => ReadLoop(client)) { IsBackground = true, Name = "GameConnection" }.Start();
    }

    public static void Disconnect()
    {
        var client = _client;
        _client = null;
        PacketManager.ServerSink = null;
        client?.Close();
    }

    private static void Write(Packet packet)
    {
        var payload = packet.GetBytes();
        var frame = new byte[6 + payload.Length];
        // Header bytes 4 and 5 are never written and stay zero from the new array.
        BitConverter.GetBytes((ushort)payload.Length).CopyTo(frame, 0);
        BitConverter.GetBytes(packet.Opcode).CopyTo(frame, 2);
        payload.CopyTo(frame, 6);
        // The lock keeps frames from two sending threads from interleaving on the stream.
        lock (WriteLock)
            _stream?.Write(frame, 0, frame.Length);
    }

    private static void ReadLoop(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var header = new byte[6];
            while (ReadExactly(stream, header))
            {
                // Header bytes 0 and 1 give the payload size, so a header starting 05 00 reads 5
                // more bytes. A size of 0 reads nothing and still hands on an empty packet.
                var payload = new byte[BitConverter.ToUInt16(header, 0)];
                if (!ReadExactly(stream, payload))
                    break;
                PacketManager.HandlePacket(new Packet(BitConverter.ToUInt16(header, 2), payload));
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
        {
        }

        // Only the reader of the current client, or of one cleared by Disconnect, runs the
        // cleanup, so a deliberate Disconnect still fires the event.
        if (_client == client || _client == null)
        {
            _client = null;
            PacketManager.ServerSink = null;
            Game.Ready = false;
            Log.Warn("Disconnected from the game server.");
            EventManager.FireEvent("OnAgentServerDisconnected");
        }
    }

    private static bool ReadExactly(Stream stream, byte[] buffer)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var count = stream.Read(buffer, read, buffer.Length - read);
            // A read of 0 means the server closed the stream, and a frame cut off there counts as
            // a lost connection.
            if (count == 0)
                return false;
            read += count;
        }
        return true;
    }
}
