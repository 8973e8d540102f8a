/*
 * A skill's icon for the views (net48 build). The media stand-in holds no art (the game's .ddj
 * icons are not here), so every skill shows a blank 16×16 icon.
 */
using System.Drawing;

namespace RSBot.Core.Client.ReferenceObjects;

public sealed partial class RefSkill
{
    public Image GetIcon() => new Bitmap(16, 16);
}
