/*
 * Stand-in for the SDUI control library: its colour scheme (a plain light theme) and the
 * rounded-rectangle path that the views and the stand-in controls draw with.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SDUI;

public static class ColorScheme
{
    public static Color BackColor { get; } = Color.White;
    public static Color ForeColor { get; } = Color.FromArgb(32, 32, 32);
    public static Color BorderColor { get; } = Color.FromArgb(200, 200, 200);
    public static Color AccentColor { get; } = Color.FromArgb(0, 120, 215);
}

public static class DrawingExtensions
{
    /// <summary>A rectangle with its corners rounded by radius (a plain one when radius is 0).</summary>
    public static GraphicsPath CreateRoundPath(float x, float y, float width, float height, float radius)
    {
        var path = new GraphicsPath();
        var d = 2 * System.Math.Min(radius, System.Math.Min(width, height) / 2);
        if (d <= 0)
        {
            path.AddRectangle(new RectangleF(x, y, width, height));
            return path;
        }

        path.AddArc(x, y, d, d, 180, 90);
        path.AddArc(x + width - d, y, d, d, 270, 90);
        path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
        path.AddArc(x, y + height - d, d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>The first solid back colour among the control's parents: what shows around round corners.</summary>
    internal static Color Behind(Control control)
    {
        for (var parent = control.Parent; parent != null; parent = parent.Parent)
            if (parent.BackColor.A == 255)
                return parent.BackColor;
        return ColorScheme.BackColor;
    }
}
