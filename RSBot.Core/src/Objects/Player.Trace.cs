/*
 * The character's Berserk mode, kept by the entity state handler (0x30BF).
 */
namespace RSBot.Core.Objects;

public sealed partial class Player
{
    public bool Berserk { get; internal set; }
}
