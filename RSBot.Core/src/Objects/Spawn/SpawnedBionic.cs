/*
 * Living things in sight: NPCs and other players, each with its unique id, record and place.
 */
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Objects.Spawn;

public class SpawnedBionic
{
    public uint UniqueId { get; set; }
    public RefObjChar Record { get; set; }
    public Movement Movement { get; } = new();
}

public class SpawnedNpc : SpawnedBionic
{
}

/// <summary>An NPC one can talk to (not a monster).</summary>
public sealed class SpawnedNpcNpc : SpawnedNpc
{
}

public sealed class SpawnedPlayer : SpawnedBionic
{
    public string Name { get; set; }
    public LifeState LifeState { get; set; } = LifeState.Alive;
}
