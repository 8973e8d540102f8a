/*
 * Item icons in list views (Windows Forms, net48 build). The game's icon art is not in the media
 * here, so each icon file shows as a blank 16×16 placeholder, added to the shared image list once.
 */
using System.Drawing;
using System.Windows.Forms;
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Extensions;

public static class ListViewExtensions
{
    /// <summary>The image list that every item list shares, keyed by icon file.</summary>
    public static ImageList StaticItemsImageList { get; } = new() { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };

    public static void LoadItemImage(this ListViewItem row, RefObjItem item)
    {
        var key = string.IsNullOrEmpty(item.IconFile) ? item.CodeName : item.IconFile;
        if (!StaticItemsImageList.Images.ContainsKey(key))
            StaticItemsImageList.Images.Add(key, new Bitmap(16, 16));
        row.ImageKey = key;
    }
}
