/*
 * Collects a login, password and character name, prefilled from the optional arguments (null
 * becomes empty), and exposes them through read-only properties for the caller to read after an OK
 * close.
 */
using System.Windows.Forms;

namespace JalleLin;

internal sealed class AccountDialog : Form
{
    /// <summary>
    /// Login and character are trimmed on every read, while the password is returned exactly as
    /// typed, so leading or trailing spaces stay part of it.
    /// </summary>
    public string Username => user.Text.Trim();
    public string Password => pass.Text;
    public string Character => character.Text.Trim();
    private readonly TextBox user = new();
    private readonly TextBox pass = new();
    private readonly TextBox character = new();

    public AccountDialog(string? username = null, string? password = null, string? selectedCharacter = null)
    {
        Text = "Tài khoản game";
        Width = 360;
        Height = 210;
        StartPosition = FormStartPosition.CenterParent;
        user.Text = username ?? string.Empty;
        pass.Text = password ?? string.Empty;
        character.Text = selectedCharacter ?? string.Empty;

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
            ColumnCount = 2,
            RowCount = 4
        };
        panel.Controls.Add(new Label { Text = "Tài khoản" }, 0, 0);
        panel.Controls.Add(user, 1, 0);
        panel.Controls.Add(new Label { Text = "Mật khẩu" }, 0, 1);
        pass.UseSystemPasswordChar = true;
        panel.Controls.Add(pass, 1, 1);
        panel.Controls.Add(new Label { Text = "Nhân vật" }, 0, 2);
        panel.Controls.Add(character, 1, 2);
        var ok = new Button { Text = "Lưu", DialogResult = DialogResult.OK };
        panel.Controls.Add(ok, 1, 3);
        Controls.Add(panel);
        AcceptButton = ok;
        // Theming runs last so that the recursive styling reaches every control already added to
        // the panel.
        ManagerTheme.ApplyDialog(this);
    }
}
