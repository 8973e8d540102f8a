/*
 * The character in game, filled by the character data packet and kept up to date by the handlers.
 */
using RSBot.Core.Objects.Skill;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Objects;

public sealed partial class Player : SpawnedBionic
{
    /// <summary>
    /// Gathers the character's stats, gold, place, bag and its sub-objects for the pet, buffs,
    /// skills and teleportation into one object that the handlers update and the bot's parts read.
    /// The bag, state, skills and teleportation objects are built with the Player and cannot be
    /// replaced; the pet and both storages are settable.
    /// </summary>
    public string Name { get; set; }
    public byte Level { get; set; }
    public ObjectCountry Race { get; set; }
    public ulong Gold { get; set; }
    public uint SkillPoints { get; set; }
    public uint Health { get; set; }
    public uint MaximumHealth { get; set; }
    public uint Mana { get; set; }
    public uint MaximumMana { get; set; }
    /// <summary>
    /// Read from Movement.Source on each access, so it follows the latest movement; being a struct,
    /// every read hands the caller a copy.
    /// </summary>
    public Position Position => Movement.Source;
    public InventoryItemCollection Inventory { get; } = new();
    public AbilityPet AbilityPet { get; set; }
    public CharacterState State { get; } = new();
    public Skills Skills { get; } = new();
    public Teleportation Teleportation { get; } = new();
    public bool Exchanging { get; set; }
    public InventoryItemCollection Storage { get; set; }
    public InventoryItemCollection GuildStorage { get; set; }
}

public sealed class AbilityPet
{
    public InventoryItemCollection Inventory { get; } = new();
}

public sealed class Teleportation
{
    public bool IsTeleporting { get; set; }
}

public sealed class CharacterState
{
    public LifeState LifeState { get; set; } = LifeState.Alive;
    public List<BuffInfo> ActiveBuffs { get; } = new();

    /// <summary>
    /// Locks ActiveBuffs while the predicate runs, so code adding or removing buffs must lock the
    /// same list to stay in step.
    /// </summary>
    public bool HasActiveBuff(Func<BuffInfo, bool> predicate)
    {
        lock (ActiveBuffs) return ActiveBuffs.Any(predicate);
    }
}
