/*
 * Stand-in for the game server: a TCP listener on 127.0.0.1 that speaks the game's frame with
 * security off ("ushort payload length, ushort opcode, byte 0, byte 0, payload", little-endian).
 * Each connection is a Session; its methods marked [Opcode] answer the requests from the world.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace GameServer;

[AttributeUsage(AttributeTargets.Method)]
internal sealed class OpcodeAttribute(ushort opcode) : Attribute
{
    public ushort Opcode { get; } = opcode;
}

public sealed class Server(World world)
{
    private TcpListener _listener;
    internal readonly List<Session> Sessions = new();

    public World World { get; } = world;
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Listens on the port (0 takes a free one) and accepts clients in the background.</summary>
    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var session = new Session(this, _listener.AcceptTcpClient());
                    lock (Sessions) Sessions.Add(session);
                    session.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        _listener.Stop();
        lock (Sessions) Sessions.ToList().ForEach(s => s.Close());
    }
}

/// <summary>A frame's payload being written.</summary>
public sealed class Writer
{
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer;

    public Writer() => _writer = new BinaryWriter(_stream);

    public Writer Byte(byte value) { _writer.Write(value); return this; }
    public Writer UShort(ushort value) { _writer.Write(value); return this; }
    public Writer UInt(uint value) { _writer.Write(value); return this; }
    public Writer Int(int value) { _writer.Write(value); return this; }
    public Writer ULong(ulong value) { _writer.Write(value); return this; }
    public Writer Float(float value) { _writer.Write(value); return this; }
    public Writer Bytes(byte[] value) { _writer.Write(value); return this; }

    public Writer String(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        return UShort((ushort)bytes.Length).Bytes(bytes);
    }

    public Writer Position(Place place) => UShort(place.Region).Float(place.X).Float(place.Y).Float(place.Z);

    public byte[] ToArray() => _stream.ToArray();
}

/// <summary>A request's payload being read.</summary>
public sealed class Reader(byte[] payload)
{
    private readonly BinaryReader _reader = new(new MemoryStream(payload));

    public byte[] Payload { get; } = payload;
    public byte Byte() => _reader.ReadByte();
    public ushort UShort() => _reader.ReadUInt16();
    public uint UInt() => _reader.ReadUInt32();
    public int Int() => _reader.ReadInt32();
    public ulong ULong() => _reader.ReadUInt64();
    public float Float() => _reader.ReadSingle();
    public string String() => Encoding.UTF8.GetString(_reader.ReadBytes(UShort()));
    public Place Position() => new() { Region = UShort(), X = Float(), Y = Float(), Z = Float() };
}

public sealed partial class Session
{
    /// <summary>An opcode may have several answers (0x7034 per operation type); each reads the request afresh.</summary>
    private static readonly ILookup<ushort, MethodInfo> Handlers = typeof(Session)
        .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        .Where(m => m.GetCustomAttribute<OpcodeAttribute>() != null)
        .ToLookup(m => m.GetCustomAttribute<OpcodeAttribute>().Opcode);

    private readonly Server _server;
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly object _writeLock = new();

    internal Session(Server server, TcpClient client)
    {
        _server = server;
        _client = client;
        _stream = client.GetStream();
    }

    public World World => _server.World;

    /// <summary>The character logged in on this connection; null before the login.</summary>
    public CharacterState Character { get; private set; }

    internal void Start() => new Thread(ReadLoop) { IsBackground = true }.Start();

    public void Close()
    {
        _client.Close();
        lock (_server.Sessions) _server.Sessions.Remove(this);
    }

    public void Send(ushort opcode, Writer payload)
    {
        var bytes = payload.ToArray();
        var frame = new byte[6 + bytes.Length];
        BitConverter.GetBytes((ushort)bytes.Length).CopyTo(frame, 0);
        BitConverter.GetBytes(opcode).CopyTo(frame, 2);
        bytes.CopyTo(frame, 6);
        try
        {
            lock (_writeLock) _stream.Write(frame, 0, frame.Length);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    private void ReadLoop()
    {
        try
        {
            var header = new byte[6];
            while (ReadExactly(header))
            {
                var payload = new byte[BitConverter.ToUInt16(header, 0)];
                if (!ReadExactly(payload))
                    break;
                var opcode = BitConverter.ToUInt16(header, 2);
                if (!Handlers.Contains(opcode))
                {
                    Console.WriteLine($"Game server: no answer for 0x{opcode:X4}");
                    continue;
                }
                try
                {
                    lock (World)
                        foreach (var handler in Handlers[opcode])
                            handler.Invoke(this, [new Reader(payload)]);
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine($"Game server: 0x{opcode:X4} failed: {e.InnerException?.Message}");
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
        Closed();
        Close();
    }

    partial void Closed();

    private bool ReadExactly(byte[] buffer)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var count = _stream.Read(buffer, read, buffer.Length - read);
            if (count == 0)
                return false;
            read += count;
        }
        return true;
    }
}
