/*
 * Provides the themed controls: a button that paints its own disabled state, a double-buffered
 * grid, and a banner that draws a gradient title with a subtitle centred in its client area. The
 * banner turns the title into a glyph path so that the path's exact bounds drive both the centring
 * and the gradient brush. The subtitle is then placed a fixed gap below the title.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JalleLin;

internal sealed class ManagerButton : Button
{
    protected override void OnPaint(PaintEventArgs e)
    {
        // Enabled buttons use the base painting; only the disabled state is drawn here, with the
        // muted palette.
        if (Enabled)
        {
            base.OnPaint(e);
            return;
        }

        e.Graphics.Clear(ManagerTheme.ButtonDisabled);
        using var border = new Pen(ManagerTheme.BorderMuted);
        // DrawRectangle covers width + 1 pixels, so an 80×30 button gets a 79×29 rectangle that
        // ends on its last pixel column and row; Math.Max keeps the size from going negative on a
        // zero-sized control.
        e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            ClientRectangle,
            ManagerTheme.DisabledText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

internal sealed class ManagerGrid : DataGridView
{
    public ManagerGrid()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        // UpdateStyles applies the new style bits to the control that already exists.
        UpdateStyles();
    }
}

internal sealed class ManagerWatermark : Control
{
    private const string Title = "SROVOZ";
    private const string Subtitle = "Nguyên bản Map 80 Takla Makan - EU + Asia - 100% FREE SILK";
    private readonly Font titleFont = new("Segoe UI", 57F, FontStyle.Bold, GraphicsUnit.Point);
    private readonly Font subtitleFont = new("Segoe UI", 8F, FontStyle.Regular, GraphicsUnit.Point);

    public ManagerWatermark()
    {
        BackColor = ManagerTheme.Window;
        DoubleBuffered = true;
        // ResizeRedraw repaints the whole control on every resize, so the banner stays centred.
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        using var path = new GraphicsPath();
        // AddString takes its em size in pixels, so the point size is scaled by DPI: at 96 DPI, 57
        // pt becomes 96 × 57 / 72 = 76 px.
        var titleSize = graphics.DpiY * titleFont.SizeInPoints / 72F;
        path.AddString(Title, titleFont.FontFamily, (int)titleFont.Style, titleSize, PointF.Empty, StringFormat.GenericTypographic);
        var titleBounds = path.GetBounds();
        var subtitleSize = graphics.MeasureString(Subtitle, subtitleFont, int.MaxValue, StringFormat.GenericTypographic);
        var blockWidth = Math.Max(titleBounds.Width, subtitleSize.Width);
        // This 6 px gap matches the one used for subtitleTop, which keeps the whole block
        // vertically centred; a client area smaller than the block gives negative offsets and
        // clips it.
        var blockHeight = titleBounds.Height + 6F + subtitleSize.Height;
        var left = (ClientSize.Width - blockWidth) / 2F;
        var top = (ClientSize.Height - blockHeight) / 2F;

        using var matrix = new Matrix();
        // Subtracting titleBounds.X and Y removes the empty space the glyph path leaves around its
        // origin, so the visible ink, not the layout box, lands at the computed position.
        matrix.Translate(left + (blockWidth - titleBounds.Width) / 2F - titleBounds.X, top - titleBounds.Y);
        path.Transform(matrix);
        var bounds = path.GetBounds();

        // The horizontal gradient spans the bounds of the moved path, with alpha 204 at both ends.
        using var titleBrush = new LinearGradientBrush(
            bounds,
            Color.FromArgb(204, 49, 151, 255),
            Color.FromArgb(204, 111, 84, 232),
            0F);
        graphics.FillPath(titleBrush, path);

        var subtitleLeft = left + (blockWidth - subtitleSize.Width) / 2F;
        var subtitleTop = bounds.Bottom + 6F;
        using var subtitleBrush = new SolidBrush(Color.FromArgb(204, ManagerTheme.AccentText));
        graphics.DrawString(Subtitle, subtitleFont, subtitleBrush, subtitleLeft, subtitleTop, StringFormat.GenericTypographic);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            titleFont.Dispose();
            subtitleFont.Dispose();
        }

        base.Dispose(disposing);
    }
}
