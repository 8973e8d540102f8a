/*
 * Stand-in for the SDUI control library: the borderless window that views put their own title
 * bar on. DragForm moves the window with the mouse until the left button is let go.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SDUI.Controls;

public class UIWindowBase : Form
{
    private readonly Timer _drag = new() { Interval = 15 };
    private Form _dragged;
    private Size _grab;

    public UIWindowBase()
    {
        FormBorderStyle = FormBorderStyle.None;
        _drag.Tick += (_, _) =>
        {
            if ((Control.MouseButtons & MouseButtons.Left) == 0 || _dragged.IsDisposed)
                _drag.Stop();
            else
                _dragged.Location = Cursor.Position - _grab;
        };
        Disposed += (_, _) => _drag.Dispose();
    }

    /// <summary>Called on a left mouse-down: the window of handle follows the mouse from here on.</summary>
    protected void DragForm(IntPtr handle)
    {
        _dragged = FromHandle(handle)?.FindForm();
        if (_dragged == null)
            return;

        _grab = new Size(Cursor.Position) - new Size(_dragged.Location);
        _drag.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var line = new Pen(ColorScheme.BorderColor);
        e.Graphics.DrawRectangle(line, 0, 0, Width - 1, Height - 1);
    }
}
