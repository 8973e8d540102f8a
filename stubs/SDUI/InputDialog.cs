/*
 * Stand-in for the SDUI control library: a small dialog that asks for one line of text.
 * Value holds what was typed; an AlphaNumeric input takes letters, digits and '_' only.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SDUI.Controls;

/// <summary>
/// Builds a fixed-size dialog whose OK and Cancel buttons close it with their DialogResult and
/// answer Enter and Escape; the AlphaNumeric filter still lets control keys such as Backspace
/// through.
/// </summary>
public class InputDialog : Form
{
    public enum InputType { AlphaNumeric }

    private readonly TextBox _text = new() { Location = new Point(12, 72), Width = 336 };

    public object Value => _text.Text;

    public InputDialog(string title, string caption, string description, InputType type)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        ClientSize = new Size(360, 150);
        BackColor = ColorScheme.BackColor;
        ForeColor = ColorScheme.ForeColor;

        if (type == InputType.AlphaNumeric)
            _text.KeyPress += (_, e) => e.Handled = !char.IsControl(e.KeyChar)
                && !char.IsLetterOrDigit(e.KeyChar) && e.KeyChar != '_';

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(182, 110), Size = new Size(80, 28) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(268, 110), Size = new Size(80, 28) };
        Controls.AddRange(new Control[]
        {
            new Label { Text = description, AutoSize = true, MaximumSize = new Size(336, 0), Location = new Point(12, 12) },
            new Label { Text = caption, AutoSize = true, Location = new Point(12, 52) },
            _text, ok, cancel
        });
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
