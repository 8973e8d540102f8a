/*
 * Lets the user pick an existing group name or type a new one, and returns the chosen, trimmed
 * name in TeamName after an OK close. The combo box lists the distinct supplied names followed by
 * one sentinel entry. Choosing that last entry enables the text box and makes it the source of the
 * name. The OK handler validates the name before the dialog may close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JalleLin;

internal sealed class TeamDialog : Form
{
    private readonly ComboBox existing = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly TextBox newName = new() { Dock = DockStyle.Fill, Enabled = false };

    public string TeamName { get; private set; } = string.Empty;

    public TeamDialog(IEnumerable<string> names)
    {
        Text = "Gán nhóm";
        Width = 390;
        Height = 185;
        MinimumSize = new System.Drawing.Size(390, 185);
        StartPosition = FormStartPosition.CenterParent;

        // Blank names are dropped, names that differ only in case collapse to the first one seen,
        // and the rest are sorted; for example "b", "A", " ", "a" yields A and b, then the
        // sentinel.
        foreach (var name in names.Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name)
            .ToList())
        {
            existing.Items.Add(name);
        }
        existing.Items.Add("Nhóm mới…");
        existing.SelectedIndexChanged += (_, _) => newName.Enabled = existing.SelectedIndex == existing.Items.Count - 1;
        // With at least one real name, the first one is preselected; otherwise index 0 is the
        // sentinel itself, and the handler above enables the text box.
        existing.SelectedIndex = existing.Items.Count > 1 ? 0 : existing.Items.Count - 1;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 2, RowCount = 3 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(new Label { Text = "Nhóm có sẵn", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 7, 0, 0) }, 0, 0);
        root.Controls.Add(existing, 1, 0);
        root.Controls.Add(new Label { Text = "Tên mới", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 7, 0, 0) }, 0, 1);
        root.Controls.Add(newName, 1, 1);

        var ok = new Button { Text = "Gán", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right, AutoSize = true };
        ok.Click += (_, _) =>
        {
            // The sentinel is always the last item, so index Count - 1 means the name is read from
            // the text box.
            var name = existing.SelectedIndex == existing.Items.Count - 1
                ? newName.Text.Trim()
                : existing.SelectedItem?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                // A button click assigns the button's DialogResult to the form before Click fires,
                // so resetting it to None here keeps the dialog open when the name is empty.
                DialogResult = DialogResult.None;
                MessageBox.Show(this, "Nhập tên nhóm.", "Nhóm", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            TeamName = name;
        };
        root.Controls.Add(ok, 1, 2);
        Controls.Add(root);
        AcceptButton = ok;
        ManagerTheme.ApplyDialog(this);
    }
}
