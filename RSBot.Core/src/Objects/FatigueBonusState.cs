/*
 * Fatigue bonus states; Unknown, listed first, is the default value.
 */
using RSBot.Core.Client;
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Objects;

public enum FatigueBonusState
{
    Unknown,
    Green,
    Orange,
    Black
}
