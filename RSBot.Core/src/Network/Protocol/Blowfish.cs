/*
 * Blowfish in ECB mode for the bot's account files; the cipher itself is BouncyCastle's.
 * Encode pads with NUL bytes to whole 8-byte blocks, so readers trim the NULs after Decode.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace RSBot.Core.Network.Protocol;

public sealed class Blowfish
{
    private static readonly byte[] Key = System.Text.Encoding.ASCII.GetBytes("RSBot.Accounts.Blowfish");

    public byte[] Encode(byte[] data)
    {
        var padded = new byte[(data.Length + 7) / 8 * 8];
        Buffer.BlockCopy(data, 0, padded, 0, data.Length);
        return Process(padded, true);
    }

    public byte[] Decode(byte[] data) => Process(data, false);

    private static byte[] Process(byte[] data, bool encrypt)
    {
        if (data.Length % 8 != 0)
            throw new ArgumentException("Blowfish data must be whole 8-byte blocks.");

        var engine = new BlowfishEngine();
        engine.Init(encrypt, new KeyParameter(Key));
        var output = new byte[data.Length];
        for (var offset = 0; offset < data.Length; offset += 8)
            engine.ProcessBlock(data, offset, output, offset);
        return output;
    }
}
