/*
 * Supplies the shared gold-on-dark palette and the helpers that push it onto forms, menus and
 * combo boxes. ApplyDialog sets the form colours, ties DWM title-bar colouring to every handle
 * creation, and walks the control tree once to restyle buttons, text boxes, combo boxes, labels
 * and panels. Because that walk happens only at call time, it must run after every child control
 * has been added. All menus share one professional renderer driven by ManagerColorTable, which
 * maps the menu colour slots onto the same palette.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalleLin;

internal static class ManagerTheme
{
    // Gold/amber theme (чёрное золото)
    public static readonly Color Window = Color.FromArgb(29, 26, 17);
    public static readonly Color Surface = Color.FromArgb(43, 38, 23);
    public static readonly Color SurfaceAlt = Color.FromArgb(49, 43, 26);
    public static readonly Color Header = Color.FromArgb(57, 49, 28);
    public static readonly Color Footer = Color.FromArgb(36, 32, 20);
    public static readonly Color Input = Color.FromArgb(54, 48, 30);
    public static readonly Color Button = Color.FromArgb(50, 44, 27);
    public static readonly Color ButtonDisabled = Color.FromArgb(43, 39, 27);
    public static readonly Color ButtonHover = Color.FromArgb(73, 61, 32);
    public static readonly Color ButtonPressed = Color.FromArgb(91, 73, 34);
    public static readonly Color Selection = Color.FromArgb(91, 72, 32);
    public static readonly Color Border = Color.FromArgb(111, 91, 48);
    public static readonly Color BorderMuted = Color.FromArgb(73, 64, 40);
    public static readonly Color Text = Color.FromArgb(238, 232, 214);
    public static readonly Color TextMuted = Color.FromArgb(187, 177, 148);
    public static readonly Color DisabledText = Color.FromArgb(211, 199, 165);
    public static readonly Color AccentText = Color.FromArgb(218, 184, 108);
    public static readonly Color SelectionText = Color.FromArgb(255, 246, 219);

    public static readonly Color BarTrack = Color.FromArgb(63, 58, 45);

    public static readonly Color SuccessBackground = Color.FromArgb(38, 67, 40);
    public static readonly Color SuccessText = Color.FromArgb(174, 229, 166);
    public static readonly Color ErrorBackground = Color.FromArgb(79, 38, 31);
    public static readonly Color ErrorText = Color.FromArgb(255, 181, 158);
    public static readonly Color WarningBackground = Color.FromArgb(75, 58, 27);
    public static readonly Color WarningText = Color.FromArgb(239, 203, 115);

    /// <summary>
    /// One renderer instance is shared by every menu passed to ApplyMenu, so all of them read their
    /// colours from the same ManagerColorTable.
    /// </summary>
    private static readonly ToolStripRenderer MenuRenderer = new ToolStripProfessionalRenderer(new ManagerColorTable());

    public static void ApplyMenu(ToolStrip menu)
    {
        menu.Renderer = MenuRenderer;
        menu.BackColor = Surface;
        menu.ForeColor = Text;
        menu.Font = new Font("Segoe UI", 9F);
    }

    public static void ApplyDialog(Form form)
    {
        form.BackColor = Window;
        form.ForeColor = Text;
        // DWM attributes belong to a window handle, so the handler reapplies them whenever the
        // handle is recreated; the check below covers a form whose handle already exists.
        form.HandleCreated += (_, _) => ApplyWindowChrome(form.Handle);
        if (form.IsHandleCreated)
        {
            ApplyWindowChrome(form.Handle);
        }
        // Only controls present at this moment are restyled; anything added afterwards keeps its
        // default colours.
        StyleChildren(form.Controls);
    }

    public static void ApplyWindowChrome(nint window)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            return;
        }

        var dark = 1;
        // A nonzero result from the first attribute call triggers one retry with attribute 19 and
        // the same value; the retry's result is not checked.
        if (Native.DwmSetWindowAttribute(window, 20, ref dark, sizeof(int)) != 0)
        {
            Native.DwmSetWindowAttribute(window, 19, ref dark, sizeof(int));
        }

        // Border, Window and SelectionText are sent to attributes 34, 35 and 36 respectively, and
        // failures of these calls are ignored.
        var border = ToColorRef(Border);
        var caption = ToColorRef(Window);
        var captionText = ToColorRef(SelectionText);
        Native.DwmSetWindowAttribute(window, 34, ref border, sizeof(int));
        Native.DwmSetWindowAttribute(window, 35, ref caption, sizeof(int));
        Native.DwmSetWindowAttribute(window, 36, ref captionText, sizeof(int));
    }

    /// <summary>
    /// Packs the colour as 0x00BBGGRR, with red in the low byte and alpha dropped; for Border (111,
    /// 91, 48) that is 111 + 91·256 + 48·65536 = 3169135, i.e. 0x305B6F.
    /// </summary>
    private static int ToColorRef(Color color) => color.R | (color.G << 8) | (color.B << 16);

    /// <summary>
    /// Each call attaches another DrawItem handler, so call it only once per combo box;
    /// StyleChildren does this for every combo box it reaches.
    /// </summary>
    public static void StyleComboBox(ComboBox comboBox)
    {
        comboBox.DrawMode = DrawMode.OwnerDrawFixed;
        comboBox.DrawItem += (_, e) =>
        {
            var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using var background = new SolidBrush(selected ? Selection : Input);
            // The background is filled before the index check, so the edit area with no selection
            // (index -1) still gets the Input or Selection colour.
            e.Graphics.FillRectangle(background, e.Bounds);
            if (e.Index < 0 || e.Index >= comboBox.Items.Count)
            {
                return;
            }

            var label = comboBox.GetItemText(comboBox.Items[e.Index]);
            TextRenderer.DrawText(
                e.Graphics,
                label,
                comboBox.Font,
                e.Bounds,
                selected ? SelectionText : Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
    }

    private static void StyleChildren(Control.ControlCollection controls)
    {
        foreach (Control control in controls)
        {
            // The type checks run in order and only the first match applies. TableLayoutPanel
            // derives from Panel and gets the Window background, and ManagerButton derives from
            // Button and gets the flat button styling.
            if (control is Button button)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.UseVisualStyleBackColor = false;
                button.BackColor = Button;
                button.ForeColor = Text;
                button.FlatAppearance.BorderColor = Border;
                button.FlatAppearance.MouseOverBackColor = ButtonHover;
                button.FlatAppearance.MouseDownBackColor = ButtonPressed;
                button.Cursor = Cursors.Hand;
            }
            else if (control is TextBoxBase text)
            {
                // Any TextBoxBase, including a rich text box, gets the input colours and a
                // single-line border.
                text.BackColor = Input;
                text.ForeColor = Text;
                text.BorderStyle = BorderStyle.FixedSingle;
            }
            else if (control is ComboBox comboBox)
            {
                comboBox.BackColor = Input;
                comboBox.ForeColor = Text;
                comboBox.FlatStyle = FlatStyle.Flat;
                StyleComboBox(comboBox);
            }
            else if (control is Label label)
            {
                label.ForeColor = Text;
            }
            else if (control is Panel panel)
            {
                panel.BackColor = Window;
            }

            // Recursion descends into containers such as the dialogs' TableLayoutPanel, which is
            // how their labels, text boxes and buttons get styled.
            if (control.HasChildren)
            {
                StyleChildren(control.Controls);
            }
        }
    }
}

/// <summary>
/// Maps the professional renderer's colour slots onto the palette; giving each gradient the same
/// begin, middle and end colour makes the image margin, selected and pressed states render flat.
/// </summary>
internal sealed class ManagerColorTable : ProfessionalColorTable
{
    public override Color ToolStripDropDownBackground => ManagerTheme.Surface;
    public override Color ImageMarginGradientBegin => ManagerTheme.Surface;
    public override Color ImageMarginGradientMiddle => ManagerTheme.Surface;
    public override Color ImageMarginGradientEnd => ManagerTheme.Surface;
    public override Color MenuBorder => ManagerTheme.Border;
    public override Color MenuItemBorder => ManagerTheme.Border;
    public override Color MenuItemSelected => ManagerTheme.Selection;
    public override Color MenuItemSelectedGradientBegin => ManagerTheme.Selection;
    public override Color MenuItemSelectedGradientEnd => ManagerTheme.Selection;
    public override Color MenuItemPressedGradientBegin => ManagerTheme.ButtonPressed;
    public override Color MenuItemPressedGradientMiddle => ManagerTheme.ButtonPressed;
    public override Color MenuItemPressedGradientEnd => ManagerTheme.ButtonPressed;
    public override Color SeparatorDark => ManagerTheme.Border;
    public override Color SeparatorLight => ManagerTheme.BorderMuted;
}
