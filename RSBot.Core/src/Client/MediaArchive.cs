/*
 * The game client's media files, read from a folder; the backslashes of the game's paths map to
 * folders.
 */
namespace RSBot.Core.Client;

public sealed class MediaArchive(string root)
{
    public string Root { get; } = root;

    public MediaFile GetFile(string path) => new(Path.Combine(Root, path.Replace('\\', Path.DirectorySeparatorChar)));
}

public sealed class MediaFile(string path)
{
    public bool Exists => File.Exists(path);
    public string ReadAllText() => File.ReadAllText(path);
    public byte[] ReadAllBytes() => File.ReadAllBytes(path);
}

public enum ClientType
{
    China,
    Europe,
    Vietnam
}
