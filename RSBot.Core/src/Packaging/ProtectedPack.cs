/*
 * Opens one pack file in the application's Data folder and checks its SHA-256 against an expected
 * hash. It then parses a header and an index of entries, each stored as DEFLATE output encrypted
 * with AES-GCM. Initialize must succeed before anything else works; after that, each read looks an
 * entry up by a path under Data, decrypts and inflates it on demand through a fresh file handle,
 * and wipes the intermediate buffers. Assemblies are loaded from memory and cached, and an
 * AssemblyResolve handler lets their dependencies come from the pack too. Native libraries are
 * written to a per-process temporary folder that only the current Windows user can access.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace RSBot.Core.Packaging;

public static class ProtectedPack
{
    /// <summary>
    /// Eight ASCII bytes that the header must begin with; the same text also opens the associated
    /// data that every entry is authenticated with.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("VOZPK003");
    /// <summary>
    /// The cap is 512 MiB (536,870,912 bytes) and applies to both stored and inflated sizes, so a
    /// corrupt index cannot make TryReadEntry allocate huge arrays.
    /// </summary>
    private const int MaxEntryBytes = 512 * 1024 * 1024;
    private static readonly object Sync = new();
    /// <summary>
    /// Keys are normalized paths compared case-insensitively, so "Data/Foo.txt" and "data/foo.TXT"
    /// find the same entry; only Initialize fills it, once.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by simple name, so repeated LoadAssembly calls for one name return the same instance
    /// instead of loading the bytes again.
    /// </summary>
    private static readonly Dictionary<string, Assembly> Assemblies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Private copy of the 32-byte key, zeroed in place by ClearSecrets when the process exits.
    /// </summary>
    private static byte[]? _packKey;
    private static string? _packPath;
    private static string? _buildId;
    private static int _keyVersion;
    private static bool _initialized;

    public static bool IsLoaded { get; private set; }

    public static void Initialize(
        ReadOnlySpan<byte> packKey,
        string expectedPackSha256,
        string expectedBuildId,
        int expectedKeyVersion)
    {
        lock (Sync)
        {
            // Later calls return at once without checking their arguments, so the first successful
            // call fixes the key and pack for the whole process.
            if (_initialized)
                return;
            // Exactly 32 bytes means AES-256; 16- and 24-byte keys are rejected here.
            if (packKey.Length != 32)
                throw new CryptographicException("Khóa mở gói dữ liệu không hợp lệ.");

            var packPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "garlaFenBot.pack");
            if (!File.Exists(packPath))
                throw new FileNotFoundException("Thiếu gói dữ liệu Data\\garlaFenBot.pack.", packPath);

            byte[] expectedHash;
            try
            {
                // FormatException for odd length or non-hex characters is rethrown as
                // InvalidDataException, so every bad-pack case reaches callers as one exception
                // type.
                expectedHash = Convert.FromHexString(expectedPackSha256);
            }
            catch (FormatException)
            {
                throw new InvalidDataException("SHA-256 của gói dữ liệu không hợp lệ.");
            }

            using (var sourcePack = File.OpenRead(packPath))
            {
                // The whole file is hashed before any parsing, so any change to the header, index
                // or data fails here rather than later.
                var actualHash = SHA256.HashData(sourcePack);
                // The comparison takes the same time wherever the bytes differ, and a hash of the
                // wrong length fails before it.
                if (expectedHash.Length != actualHash.Length ||
                    !CryptographicOperations.FixedTimeEquals(expectedHash, actualHash))
                    throw new InvalidDataException("Data\\garlaFenBot.pack không khớp bản build đã được cấp quyền.");
            }

            var stream = new FileStream(packPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

                // Header order is 8 magic bytes, little-endian Int32 key version, a
                // length-prefixed UTF-8 build id of at most 128 bytes, then an Int32 entry count;
                // a truncated file returns fewer bytes and fails this comparison.
                if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
                    throw new InvalidDataException("Data\\garlaFenBot.pack không đúng định dạng V3.");
                var keyVersion = reader.ReadInt32();
                var buildId = ReadShortString(reader, 128);
                // Both values must match the caller's exactly (ordinal); they are also bound into
                // every entry's AAD, so data from another build fails decryption as well.
                if (keyVersion != expectedKeyVersion ||
                    !string.Equals(buildId, expectedBuildId, StringComparison.Ordinal))
                    throw new InvalidDataException("Gói dữ liệu không thuộc phiên bản garlaFenBot đã được cấp quyền.");

                var count = reader.ReadInt32();
                // Between 1 and 100,000 entries; an empty pack is rejected.
                if (count is < 1 or > 100_000)
                    throw new InvalidDataException("Số entry trong pack không hợp lệ.");

                var parsed = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
                for (var index = 0; index < count; index++)
                {
                    // Each index record is a length-prefixed name of at most 4096 bytes, then
                    // Int64 offset, Int32 stored length, Int32 inflated length, a 12-byte nonce
                    // and a 16-byte tag; the arguments are evaluated left to right, which matches
                    // that order on disk.
                    var name = NormalizeEntry(ReadShortString(reader, 4096));
                    var entry = new Entry(
                        name,
                        reader.ReadInt64(),
                        reader.ReadInt32(),
                        reader.ReadInt32(),
                        reader.ReadBytes(12),
                        reader.ReadBytes(16));
                    // Rejects negative or oversized lengths, data running past the end of the
                    // file, a nonce or tag cut short at end of file, and a second name that
                    // differs only in case; for example offset 1,000 with length 500 in a
                    // 1,200-byte file fails because 1,500 > 1,200.
                    if (entry.Offset < 0 || entry.CipherLength < 0 ||
                        entry.CipherLength > MaxEntryBytes ||
                        entry.PlainLength < 0 || entry.PlainLength > MaxEntryBytes ||
                        entry.Offset + entry.CipherLength > stream.Length ||
                        entry.Nonce.Length != 12 || entry.Tag.Length != 16 ||
                        !parsed.TryAdd(name, entry))
                        throw new InvalidDataException("Index của pack không hợp lệ.");
                }

                // Every entry's data must start at or after the end of the index, so no entry can
                // overlap the header or index bytes.
                var indexEnd = stream.Position;
                if (parsed.Values.Any(entry => entry.Offset < indexEnd))
                    throw new InvalidDataException("Offset của pack không hợp lệ.");
                // Entries is filled only after the whole index has passed, so any failure leaves
                // it empty and IsLoaded false.
                foreach (var item in parsed)
                    Entries.Add(item.Key, item.Value);
                _packKey = packKey.ToArray();
                _packPath = packPath;
                _buildId = buildId;
                _keyVersion = keyVersion;
                // Registered only once the index is in place, because ResolvePackedAssembly
                // searches Entries.
                AppDomain.CurrentDomain.AssemblyResolve += ResolvePackedAssembly;
                AppDomain.CurrentDomain.ProcessExit += (_, _) => ClearSecrets();
                IsLoaded = true;
                _initialized = true;
            }
            finally
            {
                stream.Dispose();
            }
        }
    }

    /// <summary>
    /// Before loading this is always false; afterwards a path outside Data throws
    /// InvalidDataException from NormalizeLookup rather than returning false.
    /// </summary>
    public static bool Exists(string path) => !IsLoaded ? LooseExists(path) : Entries.ContainsKey(NormalizeLookup(path));

    public static string ReadAllText(string path)
    {
        if (!TryReadEntry(path, out var bytes))
            throw new FileNotFoundException("Tệp bắt buộc không tồn tại trong pack.", path);
        try
        {
            using var memory = new MemoryStream(bytes, false);
            // The strict decoder throws on invalid UTF-8 instead of substituting, and detection
            // lets a byte-order mark choose the encoding and be stripped.
            using var reader = new StreamReader(memory, new UTF8Encoding(false, true), true);
            return reader.ReadToEnd();
        }
        finally
        {
            // Only the decrypted buffer is wiped; the returned string stays in memory.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public static string[] ReadAllLines(string path)
    {
        if (!TryReadEntry(path, out var bytes))
            throw new FileNotFoundException("Tệp bắt buộc không tồn tại trong pack.", path);
        try
        {
            var lines = new List<string>();
            using var memory = new MemoryStream(bytes, false);
            // Unlike ReadAllText, Encoding.UTF8 replaces invalid sequences with U+FFFD instead of
            // throwing.
            using var reader = new StreamReader(memory, Encoding.UTF8, true);
            while (reader.ReadLine() is { } line)
                lines.Add(line);
            return lines.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public static byte[] ReadAllBytes(string path)
    {
        if (!TryReadEntry(path, out var bytes))
            throw new FileNotFoundException("Tệp bắt buộc không tồn tại trong pack.", path);
        // The caller receives the decrypted buffer and owns it; it is not wiped here.
        return bytes;
    }

    public static IReadOnlyList<string> GetFiles(string directory, string extension)
    {
        if (!IsLoaded)
            return Array.Empty<string>();
        // For example directory "Data\Scripts" and extension ".txt" give prefix "Data/Scripts/",
        // which matches "Data/Scripts/a.txt" but not "Data/Scripts/sub/b.txt", because a further
        // slash after the prefix excludes subfolders.
        var prefix = NormalizeLookup(directory?.TrimEnd('/', '\\')) + "/";
        return Entries.Keys
            .Where(path => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                          path.EndsWith(extension, StringComparison.OrdinalIgnoreCase) &&
                          path.IndexOf('/', prefix.Length) < 0)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static Assembly LoadAssembly(string path)
    {
        // The simple name comes from the file name, so "Data/Plugins/Foo.dll" becomes "Foo"; an
        // assembly of that name that is already loaded is returned even if it did not come from
        // the pack.
        var simpleName = Path.GetFileNameWithoutExtension(path);
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(item => string.Equals(item.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase));
        if (loaded != null)
            return loaded;

        // Holding the lock makes the cache check and the load one step, so two threads asking for
        // the same name load the bytes only once.
        lock (Sync)
        {
            if (Assemblies.TryGetValue(simpleName, out var cached))
                return cached;
            if (!TryReadEntry(path, out var bytes))
                throw new FileNotFoundException("Assembly bắt buộc không tồn tại trong pack.", path);
            try
            {
                var assembly = Assembly.Load(bytes);
                // The assembly is cached before it is returned, so later calls and
                // ResolvePackedAssembly reuse it.
                Assemblies[simpleName] = assembly;
                return assembly;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }

    public static string MaterializeTemporaryFile(string packedPath, string fallbackPath)
    {
        if (!TryReadEntry(packedPath, out var bytes))
            throw new FileNotFoundException("Native DLL bắt buộc không tồn tại trong pack.", packedPath);
        try
        {
            // Each process writes into its own subfolder, named by process id, under the temp
            // path.
            var directory = Path.Combine(Path.GetTempPath(), "garlaFenBot", Environment.ProcessId.ToString());
            CreatePrivateDirectory(directory);
            // A random name together with CreateNew throws rather than overwrite an existing file;
            // the packed extension is kept, so a ".dll" stays a ".dll".
            var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + Path.GetExtension(packedPath));
            using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                // Flush(true) writes the bytes through to disk before the path is handed back for
                // loading.
                output.Flush(true);
            }
            File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.Temporary);
            // The caller owns the file and should pass this path to DeleteTemporaryFile when
            // finished.
            return path;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public static void DeleteTemporaryFile(string path)
    {
        try
        {
            // The trailing separator means only paths inside the temp root match, not a sibling
            // folder whose name merely starts the same; other paths, null and missing files return
            // quietly.
            var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "garlaFenBot")) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path ?? "");
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
                return;
            File.SetAttributes(fullPath, FileAttributes.Normal);
            File.Delete(fullPath);
            var directory = Path.GetDirectoryName(fullPath);
            // The per-process folder is removed once its last file is gone.
            if (directory != null && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns false only when the pack is not loaded or no entry matches; a failed tag check, a
    /// short read or a size mismatch throws instead. Each call opens its own FileStream, so
    /// concurrent reads share no position.
    /// </summary>
    private static bool TryReadEntry(string path, out byte[] plain)
    {
        plain = Array.Empty<byte>();
        if (!IsLoaded || !Entries.TryGetValue(NormalizeLookup(path), out var entry))
            return false;
        var encrypted = new byte[entry.CipherLength];
        // GCM output is as long as its input, so the compressed buffer is the same size as the
        // stored bytes.
        var compressed = new byte[entry.CipherLength];
        try
        {
            using (var source = new FileStream(_packPath!, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                source.Position = entry.Offset;
                source.ReadExactly(encrypted);
            }
            // AES-GCM treats the compressed stream as ciphertext. Authentication happens before DEFLATE.
            using (var aes = new AesGcm(_packKey!, AesGcm.TagByteSizes.MaxSize))
                aes.Decrypt(entry.Nonce, encrypted, entry.Tag, compressed, Aad(entry.Name, entry.PlainLength));

            // The output is sized from the authenticated PlainLength, and ReadExactly throws
            // EndOfStreamException if inflation yields fewer bytes.
            plain = new byte[entry.PlainLength];
            using var memory = new MemoryStream(compressed, false);
            using var deflate = new DeflateStream(memory, CompressionMode.Decompress);
            deflate.ReadExactly(plain);
            // Any byte still readable means the entry inflates beyond its declared size.
            if (deflate.ReadByte() != -1)
                throw new InvalidDataException("Entry giải nén vượt kích thước khai báo.");
            return true;
        }
        catch
        {
            // On any failure the partial plaintext is wiped, the out value is left empty and the
            // exception propagates.
            if (plain.Length != 0)
                CryptographicOperations.ZeroMemory(plain);
            plain = Array.Empty<byte>();
            throw;
        }
        finally
        {
            // The stored and compressed copies are wiped on success and on failure alike.
            CryptographicOperations.ZeroMemory(encrypted);
            CryptographicOperations.ZeroMemory(compressed);
        }
    }

    private static Assembly? ResolvePackedAssembly(object? sender, ResolveEventArgs args)
    {
        var simple = new AssemblyName(args.Name).Name;
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(item => string.Equals(item.GetName().Name, simple, StringComparison.OrdinalIgnoreCase));
        if (loaded != null) return loaded;
        var packed = Entries.Keys.FirstOrDefault(item =>
            item.EndsWith("/" + simple + ".dll", StringComparison.OrdinalIgnoreCase));
        return packed == null ? null : LoadAssembly(packed);
    }

    /// <summary>
    /// For example build "b1", key version 3, entry "Data/a.txt" and length 10 give those five
    /// values after the magic text, joined by newlines; because the tag covers them, renaming an
    /// entry or changing its size field in the index makes decryption fail.
    /// </summary>
    private static byte[] Aad(string name, int plainLength) =>
        Encoding.UTF8.GetBytes($"VOZPK003\n{_buildId}\n{_keyVersion}\n{name}\n{plainLength}");

    private static string ReadShortString(BinaryReader reader, int max)
    {
        // The prefix is a little-endian unsigned 16-bit byte count; zero or more than max throws,
        // and the strict decoder throws on invalid UTF-8.
        var length = reader.ReadUInt16();
        if (length == 0 || length > max)
            throw new InvalidDataException("Chuỗi trong pack không hợp lệ.");
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
            throw new EndOfStreamException();
        return new UTF8Encoding(false, true).GetString(bytes);
    }

    private static string NormalizeEntry(string path)
    {
        // Index names must begin with "Data/" in exactly that case and contain no empty, "." or
        // ".." segment, so "Data//x" and "Data/../x" are rejected.
        var normalized = path.Replace('\\', '/').TrimStart('/');
        if (!normalized.StartsWith("Data/", StringComparison.Ordinal) ||
            normalized.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidDataException("Đường dẫn entry không an toàn.");
        return normalized;
    }

    private static string NormalizeLookup(string path)
    {
        // Relative paths such as "Data\x.txt" are used directly; rooted paths must resolve under
        // the base directory and are cut to the rest, so base "C:/App/" with "C:\App\Data\x.txt"
        // gives "Data/x.txt". Unlike index names, the "Data" prefix is matched without case, and a
        // bare "Data" is allowed so GetFiles can list the top folder.
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidDataException("Đường dẫn pack không hợp lệ.");
        var normalized = path.Replace('\\', '/');
        var root = AppDomain.CurrentDomain.BaseDirectory.Replace('\\', '/').TrimEnd('/') + "/";
        if (Path.IsPathRooted(path))
        {
            var full = Path.GetFullPath(path).Replace('\\', '/');
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Đường dẫn nằm ngoài thư mục ứng dụng.");
            normalized = full[root.Length..];
        }
        normalized = normalized.TrimStart('/');
        if ((normalized != "Data" &&
             !normalized.StartsWith("Data/", StringComparison.OrdinalIgnoreCase)) ||
            normalized.Split('/').Any(part => part is "" or "." or ".."))
            throw new InvalidDataException("Đường dẫn pack không an toàn.");
        return normalized;
    }

    private static bool LooseExists(string path) => false;

    private static void CreatePrivateDirectory(string path)
    {
        // An existing folder is reused as it is, and its access rules are not reset.
        if (Directory.Exists(path)) return;
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("Không xác định được Windows user.");
        var security = new System.Security.AccessControl.DirectorySecurity();
        // Inheritance is turned off and inherited rules are dropped, so the only rule left is full
        // control for the current user, inherited by files and subfolders.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            sid,
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.InheritanceFlags.ObjectInherit |
            System.Security.AccessControl.InheritanceFlags.ContainerInherit,
            System.Security.AccessControl.PropagationFlags.None,
            System.Security.AccessControl.AccessControlType.Allow));
        new DirectoryInfo(path).Create(security);
    }

    private static void ClearSecrets()
    {
        lock (Sync)
        {
            // The array stays referenced but is zeroed under the lock, so readers after exit no
            // longer see the key.
            if (_packKey != null)
                CryptographicOperations.ZeroMemory(_packKey);
        }
    }

    /// <summary>
    /// Offset is absolute within the pack file; CipherLength is the stored size and PlainLength the
    /// inflated size.
    /// </summary>
    private sealed record Entry(string Name, long Offset, int CipherLength, int PlainLength, byte[] Nonce, byte[] Tag);
}
