/*
 * The data pack (ProtectedPack) on a pack these tests write themselves, in the format it reads,
 * from their own files and a random key of their own. The pack opens once per process, so the
 * fixture first offers the bad packs, keeps what each threw, and then opens the good one.
 */
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using RSBot.Core.Packaging;
using Xunit;

namespace RSBot.Core.Tests;

/// <summary>
/// Every Write overwrites the one file at PackPath. Each bad pack is therefore written and refused
/// in turn, and the last Write, the good pack, is what stays on disk.
/// </summary>
public sealed class PackFixture
{
    /// <summary>
    /// Build goes into both the header and the AES-GCM associated data, so a pack written for
    /// "other-build" is refused.
    /// </summary>
    public const string Build = "test-build";
    /// <summary>
    /// Text starts with a byte order mark, which ReadAllText is expected to strip.
    /// </summary>
    public const string Text = "\uFEFFline one\ndòng hai\n";
    public static readonly string PackPath = Path.Combine(AppContext.BaseDirectory, "Data", "garlaFenBot.pack");
    /// <summary>
    /// tampered.txt is the last entry, so its ciphertext forms the final bytes of the file and
    /// FlipByte(1) lands in it.
    /// </summary>
    public static readonly (string, byte[])[] Files =
    [
        ("Data/Config/a.txt", Encoding.UTF8.GetBytes(Text)),
        ("Data/Config/b.bin", [0, 1, 2, 255]),
        ("Data/Config/sub/c.txt", "nested"u8.ToArray()),
        ("Data/Plugins/PackedLib.dll", PackedAssembly()),
        ("Data/Other/tampered.txt", "changed after load"u8.ToArray())
    ];
    /// <summary>
    /// Maps each bad-pack name used by the Theory to what Initialize threw, or to null if nothing
    /// was thrown.
    /// </summary>
    public readonly Dictionary<string, Exception> Rejected = new();
    /// <summary>
    /// A fresh 32-byte key for each fixture.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public PackFixture()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PackPath)!);
        var hash = Write(Build, Files);
        // Changes the file after its hash was taken, so the pack no longer matches the hash it is
        // offered with.
        FlipByte(60);
        Reject("changed after hashing", hash);
        Reject("other build", Write("other-build", Files));
        // Every entry is pointed at offset 0, which is inside the header and index.
        Reject("offset into the index", Write(Build, Files, _ => 0));
        Reject("data past the end", Write(Build, Files, at => at + 100_000));
        Reject("names differing in case", Write(Build, [Files[0], ("Data/CONFIG/A.TXT", [1])]));
        Reject("name outside Data", Write(Build, [("Data/../a.txt", [1])]));
        Reject("16-byte key", Write(Build, Files), _key[..16]);
        // The final argument 3 matches the version written into the header and into each entry's
        // associated data.
        ProtectedPack.Initialize(_key, Write(Build, Files), Build, 3);
    }

    /// <summary>
    /// XORs the low bit of the byte at Length - fromEnd, so fromEnd 1 changes the last byte.
    /// </summary>
    public static void FlipByte(long fromEnd)
    {
        using var pack = File.Open(PackPath, FileMode.Open, FileAccess.ReadWrite);
        pack.Position = pack.Length - fromEnd;
        var value = pack.ReadByte();
        // ReadByte moved the position forward one byte, so this steps back to overwrite the same
        // byte.
        pack.Position--;
        pack.WriteByte((byte)(value ^ 1));
    }

    /// <summary>
    /// Record.Exception returns null when Initialize does not throw.
    /// </summary>
    private void Reject(string name, string hash, byte[] key = null) =>
        Rejected[name] = Record.Exception(() => ProtectedPack.Initialize(key ?? _key, hash, Build, 3));

    /// <summary>Writes the pack (header, index, AES-GCM over DEFLATE data) and returns its SHA-256.</summary>
    private string Write(string build, (string Name, byte[] Data)[] files, Func<long, long> moveOffset = null)
    {
        // Each file is DEFLATE-compressed and then sealed with AES-GCM, using a random 12-byte
        // nonce and a 16-byte tag. The associated data binds the magic, build, version, name and
        // uncompressed length, so changing any of them breaks that entry's tag.
        var stored = files.Select(file =>
        {
            using var packed = new MemoryStream();
            // The inner using disposes the deflate stream before ToArray, which flushes the final
            // compressed block.
            using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal))
                deflate.Write(file.Data);
            var plain = packed.ToArray();
            var (cipher, nonce, tag) = (new byte[plain.Length], RandomNumberGenerator.GetBytes(12), new byte[16]);
            using var aes = new AesGcm(_key, 16);
            aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes($"VOZPK003\n{build}\n3\n{file.Name}\n{file.Data.Length}"));
            return (cipher, nonce, tag);
        }).ToArray();

        using (var writer = new BinaryWriter(File.Create(PackPath)))
        {
            // Short writes a ushort byte count followed by the UTF-8 bytes.
            void Short(string text) { var bytes = Encoding.UTF8.GetBytes(text); writer.Write((ushort)bytes.Length); writer.Write(bytes); }
            writer.Write("VOZPK003"u8);
            writer.Write(3);
            Short(build);
            writer.Write(files.Length);
            // The first data offset is the header, 8 magic + 4 version + 2 + build bytes + 4 count
            // = 18 + build bytes, plus each index entry, 2 + name + 8 + 4 + 4 + 12 + 16 = 46 +
            // name bytes. For example, "test-build" gives a header of 28 bytes.
            long at = 18 + Encoding.UTF8.GetByteCount(build) + files.Sum(f => 46 + Encoding.UTF8.GetByteCount(f.Name));
            for (var i = 0; i < files.Length; i++)
            {
                Short(files[i].Name);
                // moveOffset changes only the offset that is written. The variable at still
                // advances by the true lengths.
                writer.Write(moveOffset?.Invoke(at) ?? at);
                writer.Write(stored[i].cipher.Length);
                writer.Write(files[i].Data.Length);
                writer.Write(stored[i].nonce);
                writer.Write(stored[i].tag);
                at += stored[i].cipher.Length;
            }
            foreach (var entry in stored)
                writer.Write(entry.cipher);
        }
        // Returns uppercase hex of the SHA-256 of the whole file as written.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(PackPath)));
    }

    /// <summary>
    /// Builds and saves a minimal assembly holding only the public type PackedLib.Marker, so that
    /// LoadAssembly can be tested on real bytes.
    /// </summary>
    private static byte[] PackedAssembly()
    {
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("PackedLib"), typeof(object).Assembly);
        assembly.DefineDynamicModule("PackedLib").DefineType("PackedLib.Marker", TypeAttributes.Public).CreateType();
        using var output = new MemoryStream();
        assembly.Save(output);
        return output.ToArray();
    }
}

/// <summary>
/// IClassFixture creates PackFixture once and shares it across every test in this class.
/// </summary>
public sealed class PackTests(PackFixture fixture) : IClassFixture<PackFixture>
{
    [Fact]
    public void Reads_and_lists_the_packed_files()
    {
        Assert.True(ProtectedPack.IsLoaded);
        // A backslash path resolves, and the byte order mark is dropped.
        Assert.Equal(PackFixture.Text.TrimStart('\uFEFF'), ProtectedPack.ReadAllText(@"Data\Config\a.txt"));
        // The lookup ignores case and accepts forward slashes. Lines are split on \n.
        Assert.Equal(["line one", "dòng hai"], ProtectedPack.ReadAllLines("data/config/A.TXT"));
        // An absolute path under the base directory resolves to the same entry.
        Assert.Equal(PackFixture.Files[1].Item2, ProtectedPack.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "Config", "b.bin")));
        Assert.True(ProtectedPack.Exists("Data/Config/sub/c.txt"));
        Assert.False(ProtectedPack.Exists("Data/Config/none.txt"));
        Assert.Throws<FileNotFoundException>(() => ProtectedPack.ReadAllText("Data/Config/none.txt"));
        // Only direct children with the extension are listed: sub/c.txt is nested and b.bin has a
        // different extension.
        Assert.Equal(["Data/Config/a.txt"], ProtectedPack.GetFiles(@"Data\Config", ".txt"));
        Assert.NotNull(ProtectedPack.LoadAssembly("Data/Plugins/PackedLib.dll").GetType("PackedLib.Marker"));
    }

    [Theory]
    [InlineData("changed after hashing", typeof(InvalidDataException))]
    [InlineData("other build", typeof(InvalidDataException))]
    [InlineData("offset into the index", typeof(InvalidDataException))]
    [InlineData("data past the end", typeof(InvalidDataException))]
    [InlineData("names differing in case", typeof(InvalidDataException))]
    [InlineData("name outside Data", typeof(InvalidDataException))]
    [InlineData("16-byte key", typeof(CryptographicException))]
    public void Bad_packs_and_keys_are_refused(string pack, Type thrown) =>
        Assert.IsType(thrown, fixture.Rejected[pack]);

    /// <summary>
    /// Paths that leave Data are refused even by Exists, with an exception rather than false.
    /// </summary>
    [Theory]
    [InlineData("Data/../a.txt")]
    [InlineData("Other/a.txt")]
    [InlineData("/etc/passwd")]
    public void Lookups_outside_Data_are_refused(string path) =>
        Assert.Throws<InvalidDataException>(() => ProtectedPack.Exists(path));

    [Fact]
    public void A_tampered_entry_fails_its_tag()
    {
        // This changes the pack on disk after Initialize. Reading tampered.txt then fails its
        // AES-GCM tag.
        PackFixture.FlipByte(1);
        Assert.ThrowsAny<CryptographicException>(() => ProtectedPack.ReadAllText("Data/Other/tampered.txt"));
    }
}
