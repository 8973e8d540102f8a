/*
 * Stand-in for the SDUI control library: its Windows Forms controls, each with only the members
 * the views use. Button and GroupBox draw themselves with rounded corners, and ComboBox draws its
 * own items (the views set owner-draw); the rest draw as the Windows Forms control does. Depth,
 * Ripple and ShadowDepth are kept for the views that set them, but nothing here animates.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SDUI.Controls;

public class DoubleBufferedControl : Control
{
    public DoubleBufferedControl() => DoubleBuffered = true;
}

public class Label : System.Windows.Forms.Label
{
    /// <summary>Kept only: this stand-in draws plain text.</summary>
    public bool ApplyGradient { get; set; }

    /// <summary>Wraps at MaximumSize's width, as Windows Forms does for an AutoSize label (Mono does not).</summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        if (MaximumSize.Width <= 0)
            return base.GetPreferredSize(proposedSize);
        var size = TextRenderer.MeasureText(Text, Font, new Size(MaximumSize.Width - Padding.Horizontal, int.MaxValue), TextFormatFlags.WordBreak);
        return new Size(System.Math.Min(size.Width + Padding.Horizontal, MaximumSize.Width), size.Height + Padding.Vertical);
    }
}

public class CheckBox : System.Windows.Forms.CheckBox
{
    public int Depth { get; set; }
    public bool Ripple { get; set; }
}

public class NumUpDown : NumericUpDown
{
}

public class ListView : System.Windows.Forms.ListView
{
}

public class TabControl : System.Windows.Forms.TabControl
{
    public Padding Radius { get; set; }
}

public class Button : System.Windows.Forms.Button
{
    /// <summary>The fill; a transparent one gives the plain light button face.</summary>
    public Color Color { get; set; } = Color.Transparent;
    public int Radius { get; set; } = 6;
    public float ShadowDepth { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(DrawingExtensions.Behind(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = DrawingExtensions.CreateRoundPath(0, 0, Width - 1, Height - 1, Radius))
        using (var fill = new SolidBrush(Color.A == 0 ? Color.FromArgb(240, 240, 240) : Color))
        using (var line = new Pen(Focused ? ColorScheme.AccentColor : ColorScheme.BorderColor))
        {
            g.FillPath(fill, path);
            g.DrawPath(line, path);
        }

        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? ForeColor : SystemColors.GrayText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

public class GroupBox : System.Windows.Forms.GroupBox
{
    public int Radius { get; set; }
    public float ShadowDepth { get; set; }

    /// <summary>A rounded frame with the title on its top line.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var top = Font.Height / 2;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = DrawingExtensions.CreateRoundPath(0, top, Width - 1, Height - 1 - top, Radius))
        using (var line = new Pen(ColorScheme.BorderColor))
            g.DrawPath(line, path);

        var size = TextRenderer.MeasureText(Text, Font);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(Radius + 4, 0, size.Width, size.Height), ForeColor, BackColor);
    }
}

public class ComboBox : System.Windows.Forms.ComboBox
{
    public int Radius { get; set; }
    public float ShadowDepth { get; set; }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index >= 0 && e.Index < Items.Count)
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font, e.Bounds,
                Enabled ? e.ForeColor : SystemColors.GrayText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        e.DrawFocusRectangle();
        base.OnDrawItem(e);
    }
}
