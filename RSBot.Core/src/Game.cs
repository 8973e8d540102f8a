/*
 * What the bot knows of the game: the character in game, the reference data and media files, the
 * client type, the fatigue reading and the selected entity.
 */
using RSBot.Core.Client;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core;

public static class Game
{
    public static bool Ready { get; internal set; }
    public static Player Player { get; internal set; }
    public static ReferenceManager ReferenceManager { get; } = new();
    public static MediaArchive MediaPk2 { get; internal set; }
    public static ClientType ClientType { get; set; } = ClientType.Vietnam;
    public static FatigueStatus Fatigue { get; } = new();
    public static SpawnedBionic SelectedEntity { get; set; }
}
