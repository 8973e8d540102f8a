/*
 * Small game enums shared by the objects.
 */
namespace RSBot.Core.Objects;

public enum ObjectCountry : byte
{
    Chinese = 0,
    Europe = 1
}

public enum LifeState : byte
{
    Alive = 1,
    Dead = 2
}
