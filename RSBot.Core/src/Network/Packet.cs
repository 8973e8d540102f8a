/*
 * One game frame's opcode and payload. Writers append little-endian values; readers take them in
 * order from the start of the payload. The dispatcher rewinds a packet before each reader, so every
 * hook, handler and await callback reads it from the beginning.
 */
using System.Text;

namespace RSBot.Core.Network;

public enum PacketDestination
{
    Client,
    Server
}

public class Packet
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public Packet(ushort opcode, byte[] payload = null)
    {
        Opcode = opcode;
        _stream = new MemoryStream();
        if (payload != null)
        {
            _stream.Write(payload, 0, payload.Length);
            _stream.Position = 0;
        }
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ushort Opcode { get; }
    public string HexCode => $"0x{Opcode:X4}";
    public int RemainingRead => (int)(_stream.Length - _stream.Position);

    public byte[] GetBytes() => _stream.ToArray();

    internal void Rewind() => _stream.Position = 0;

    private void Append(Action write)
    {
        _stream.Position = _stream.Length;
        write();
    }

    public void WriteByte(byte value) => Append(() => _writer.Write(value));
    public void WriteByte(Enum value) => WriteByte(Convert.ToByte(value));
    public void WriteBool(bool value) => WriteByte((byte)(value ? 1 : 0));
    public void WriteUShort(ushort value) => Append(() => _writer.Write(value));
    public void WriteInt(int value) => Append(() => _writer.Write(value));
    public void WriteInt(uint value) => Append(() => _writer.Write(value));
    public void WriteUInt(uint value) => Append(() => _writer.Write(value));
    public void WriteULong(ulong value) => Append(() => _writer.Write(value));
    public void WriteFloat(float value) => Append(() => _writer.Write(value));
    public void WriteBytes(byte[] value) => Append(() => _writer.Write(value));

    /// <summary>A ushort length, then the text in the given code page (UTF-8 by default).</summary>
    public void WriteString(string value, int codepage = 65001)
    {
        var bytes = Encoding.GetEncoding(codepage).GetBytes(value ?? string.Empty);
        WriteUShort((ushort)bytes.Length);
        WriteBytes(bytes);
    }

    public byte ReadByte() => _reader.ReadByte();
    public bool ReadBool() => ReadByte() != 0;
    public ushort ReadUShort() => _reader.ReadUInt16();
    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public ulong ReadULong() => _reader.ReadUInt64();
    public float ReadFloat() => _reader.ReadSingle();
    public string ReadString() => Encoding.UTF8.GetString(_reader.ReadBytes(ReadUShort()));
}
